/*
 * Base class and factory for property calculations. GetCalculationFromCalculatedPropertyConfig
 * reads the calculation type string of an AutomaticValueProperty and builds the matching concrete
 * calculation, passing it the shared settings plus that type's own configuration block. The base
 * constructor unpacks the shared settings into read-only properties that subclasses use in
 * Validate and Calculate.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using PropertyCalculator.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PropertyCalculator
{
	public abstract class Calculation : ICalculation
	{
		/// <summary>
		/// Copies each shared setting once. The property definition cache is fetched for the
		/// settings' vault, so Vault must be set first. The logger is created for Calculation, not
		/// for the concrete subclass.
		/// </summary>
		public Calculation(CommonCalculationSettings calculationSettings)
		{
			Vault = calculationSettings.Vault;
			Configuration = calculationSettings.Configuration;
			PropertyDefCache = PropertyDefCache.GetCache(Vault);
			this.TaskLauncher = calculationSettings.TaskLauncher;
			ConditionFunctionality = calculationSettings.ConditionFunctionality;
			SetValueTo = calculationSettings.SetValueTo;
			CalculatedProperty = calculationSettings.AutomaticValueProperty;
			Logger = LogManager.GetLogger(typeof(Calculation));
		}

		public abstract IEnumerable<ValidationFinding> Validate();

		public abstract void Calculate(ObjVerEx obj);

		/// <summary>
		/// Matches DataType exactly, case included; any other string, such as "period length",
		/// returns null, so callers must handle a null result. possibleCLasses is passed only to
		/// RemoveProperty and GroupingLevelCalculation and is ignored by every other type.
		/// </summary>
		public static ICalculation GetCalculationFromCalculatedPropertyConfig(CommonCalculationSettings calculationSettings, IEnumerable<ObjectClass> possibleCLasses = null)
		{
			AutomaticValueProperty calculatedProperty = calculationSettings.AutomaticValueProperty;
			switch (calculatedProperty.DataType)
			{
				case "Calculate Expression":
					{
						// Expression, KeepPreviousContent and AddNewValuesToBeginning are also
						// passed to "Values From MSLU", so both types read the same configuration
						// fields.
						return new CalculateExpression(calculationSettings, calculatedProperty.Expression, calculatedProperty.KeepPreviousContent, calculatedProperty.AddNewValuesToBeginning);
					}
				case "Period Length":
					{
						// Example: DataType "Period Length" builds a PeriodLength that receives
						// only the PeriodLength block of the configuration.
						return new PeriodLength(calculationSettings, calculatedProperty.PeriodLength);
					}
				case "Count Date Or Time":
					{
						return new CountDateOrTimeCalculation(calculationSettings, calculatedProperty.CountDate);
					}
				case "Filter Lookup Values":
					{
						return new FilterLookupsCalculation(calculationSettings, calculatedProperty.FilteringRules);
					}
				case "Order Lookup Values":
					{
						return new OrderLookupsCalculation(calculationSettings, calculatedProperty.LookupOrdering);
					}
				case "Pick Substring":
					{
						return new PickSubStringsCalculation(calculationSettings, calculatedProperty.PickSubstring);
					}
				case "Search Objects":
					{
						return new SearchObjectCalculation(calculationSettings, calculatedProperty.SearchObjects);
					}
				case "Remove Property":
					{
						return new RemoveProperty(calculationSettings, possibleCLasses);
					}
				case "Values From MSLU":
					{
						return new ValuesFromMSLUCalculation(calculationSettings, calculatedProperty.Expression, calculatedProperty.KeepPreviousContent, calculatedProperty.AddNewValuesToBeginning, calculatedProperty.ValuesFromMSLU);
					}
				case "Set Static Values":
					{
						return new StaticLookupValueCalculation(calculationSettings, calculatedProperty.StaticLookupValue);
					}
				case "Send Email":
					{
						return new SendEmail(calculationSettings, calculatedProperty.Email);
					}
				case "Grouping Level":
					{
						return new GroupingLevelCalculation(calculationSettings, possibleCLasses);
					}
				case "Create Object":
					{
						// KeepPreviousContent is passed here as well as to the expression-based
						// calculations.
						return new CreateObjectCalculation(calculationSettings, calculatedProperty.CreateObject, calculatedProperty.KeepPreviousContent);
					}
				case "Convert Date":
					{
						return new DateConversionCalculation(calculationSettings, calculatedProperty.DateConversion);
					}
				case "History":
					{
						return new History(calculationSettings, calculatedProperty.History);
					}
				case "File Operation":
				{
						return new FileOperation(calculationSettings, calculatedProperty.FileOperation);
					}
				default:
					{
						return null;
					}
			}
		}

		/// <summary>
		/// Get-only properties are assigned only in the constructor, so a calculation keeps the
		/// settings it was created with.
		/// </summary>
		protected TaskLauncher TaskLauncher { get; }
		protected Vault Vault { get; }
		protected PropertyDefCache PropertyDefCache { get; }
		protected Configuration Configuration { get; }
		protected ConditionFunctionality ConditionFunctionality { get; }
		protected AutomaticValueProperty CalculatedProperty { get; }
		protected ILogger Logger { get; }
		protected MFIdentifier SetValueTo { get; }


	}
}
