/*
 * Computes a value for one configured property of an M-Files object by expanding a placeholder
 * expression, against either the object itself or a separately supplied source object, and then
 * converting the result to suit the target property's data type. Validate reports configuration
 * problems with the target property and the keep-previous-content options, while Calculate does
 * the work and writes the result back with SetProperty. Dates and booleans take the first parsed
 * value, and text can be placed before or after the existing text. Numbers are evaluated as
 * arithmetic with DataTable.Compute, and lookups are deduplicated and may be merged with existing
 * selections.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Placeholders;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace PropertyCalculator
{
	/// <summary>
	/// Class for calculating values based on expressions.
	/// </summary>
	public class CalculateExpression : Calculation
    {
		/// <summary>
		/// Placeholder template expanded at calculation time; when it is null, Calculate clears the
		/// target property instead of expanding anything.
		/// </summary>
		private readonly string expression;

		/// <summary>
		/// When true, text targets keep their non-empty old text, and multi-select lookup targets
		/// keep their current selections while new ones are added.
		/// </summary>
		private readonly bool saveOldValues;

		/// <summary>
		/// Read only in the text branch, where it puts the new text before the old text instead of
		/// after it.
		/// </summary>
		private readonly bool addToBeginnig;

		/// <summary>
		/// Optional source of placeholder values; when null, placeholders are expanded from the
		/// object being calculated.
		/// </summary>
		private readonly ObjVerEx valuesFromObject;

		/// <summary>
		/// Constructor for CalculateExpression.
		/// </summary>
		/// <param name="calculationSettings"></param>
		/// <param name="expression"></param>
		/// <param name="saveOldValues"></param>
		/// <param name="addToBeginnig"></param>
		/// <param name="valuesFromObject"></param>
		public CalculateExpression
		(
			CommonCalculationSettings calculationSettings,
			string expression,
			bool saveOldValues,
			bool addToBeginnig,
			ObjVerEx valuesFromObject = null
		) : base(calculationSettings)
		{
			this.expression = expression;
			this.saveOldValues = saveOldValues;
			this.addToBeginnig = addToBeginnig;
			this.valuesFromObject = valuesFromObject;
		}

		/// <summary>
		/// Method for validating configurations of the calculation.
		/// </summary>
		/// <returns></returns>
		public override IEnumerable<ValidationFinding> Validate()
		{
			// A missing target property is the only error; the other findings are warnings because
			// those options are simply ignored for other data types.
			if (this.CalculatedProperty.SetValueTo == null)
			{
				yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for value cannot be empty.");
			}
			else if (this.CalculatedProperty.KeepPreviousContent)
			{
				var valuePropertyDef = this.PropertyDefCache.GetPropertyDef((int)this.CalculatedProperty.SetValueTo);
				if (valuePropertyDef.DataType != MFDataType.MFDatatypeMultiSelectLookup && valuePropertyDef.DataType != MFDataType.MFDatatypeMultiLineText)
				{
					yield return new ValidationFinding(ValidationFindingType.Warning, "KeepPreviousContent", "Setting value to yes only affects with multiselect lookup and multiline text properties.");
				}
				else if (this.CalculatedProperty.AddNewValuesToBeginning)
				{
					if (valuePropertyDef.DataType != MFDataType.MFDatatypeMultiLineText)
					{
						yield return new ValidationFinding(ValidationFindingType.Warning, "AddNewValuesToBeginning", "Setting value to yes only affects with multiline text properties.");
					}
				}
			}			
		}

		/// <summary>
		/// Calculates and sets the correct value.
		/// </summary>
		/// <param name="obj"></param>
		public override void Calculate(ObjVerEx obj)
		{			
			if (obj == null || this.SetValueTo == null)
			{
				this.Logger.Error("Configurations are invalid. Property for value or Expression is missing.");
				return;
			}

			var calculatedPropertyDataType = this.PropertyDefCache.GetPropertyDef((int)this.SetValueTo).DataType;
			
			if(this.expression == null)
            {
				obj.SetProperty(this.SetValueTo, calculatedPropertyDataType, null);
				return;
			}

			// Missing placeholder values are hidden only for text targets. Digit grouping stays
			// off so that expanded numbers carry no group separators, which would break the
			// arithmetic in the numeric branch.
			var hideMissingValues = calculatedPropertyDataType == MFDataType.MFDatatypeMultiLineText || calculatedPropertyDataType == MFDataType.MFDatatypeText;
			PlaceholderTemplateSettings placeholderTemplateSettings = new PlaceholderTemplateSettings
			{
				HideMissingValues = hideMissingValues,
				UseNumericDigitGrouping = false,
				CommandProviders = CommandProviders.GetDefaultProviders()
			};

			ExpandedPlaceholderTemplate expandedPlaceholderTemplate = null;
			// Placeholders read from valuesFromObject when one was supplied, but the result is
			// always written to obj.
			if (this.valuesFromObject == null)
			{
				expandedPlaceholderTemplate = obj.ExpandPlaceholders
				(
					this.expression,
					placeholderTemplateSettings
				);
			}
            else
            {
				expandedPlaceholderTemplate = this.valuesFromObject.ExpandPlaceholders
				(
					this.expression,
					placeholderTemplateSettings
				);
			}
			

			switch (calculatedPropertyDataType)
			{
				case MFDataType.MFDatatypeDate:
				case MFDataType.MFDatatypeTime:
				case MFDataType.MFDatatypeTimestamp:
					try
					{
						// Only the first parsed value is written, because the loop breaks after
						// one pass. An empty list clears the property.
						var resultDate = expandedPlaceholderTemplate.GetExpandedValues<DateTime>().ToList();
						if (resultDate.Count > 0)
						{
							foreach (var resultDateSingle in resultDate)
							{
								obj.SetProperty(this.SetValueTo, calculatedPropertyDataType, resultDateSingle);
								break;
							}
						}
						else
						{
							obj.SetProperty(this.SetValueTo, calculatedPropertyDataType, null);
						}
					}
					catch (Exception e)
					{
						this.Logger.Error(e, "Expression for property {0} is not valid. Please check Property Calculators configurations.", SetValueTo.ToString());
						obj.SetProperty(this.SetValueTo, calculatedPropertyDataType, null);
					}
					break;
				case MFDataType.MFDatatypeBoolean:
					try
					{
						var resultBool = expandedPlaceholderTemplate.GetExpandedValues<bool>().ToList();
						// When no boolean can be parsed, the expanded text is evaluated as a
						// condition, so an expansion such as "1 == 1" yields true. Unlike the
						// other catch blocks, this one does not clear the property.
						if (resultBool.Count < 1)
						{
							// Could not be parsed to bool, try to calculate with math (1 == 1)
							var r = ConditionFunctionality.FulfillAdvancedConditions(out _, obj, expandedPlaceholderTemplate.Text);
							obj.SetProperty(this.SetValueTo, calculatedPropertyDataType, r);
							break;
						}
						else
						{
							foreach (var resultBoolSingle in resultBool)
							{
								obj.SetProperty(this.SetValueTo, calculatedPropertyDataType, resultBoolSingle);
								break;
							}
						}
					}
					catch (Exception e)
					{
						this.Logger.Error(e, "Expression for property {0} is not valid. Please check Property Calculators configurations.", SetValueTo.ToString());
					}
					break;
				case MFDataType.MFDatatypeText:
				case MFDataType.MFDatatypeInteger:
				case MFDataType.MFDatatypeFloating:
				case MFDataType.MFDatatypeInteger64:
				case MFDataType.MFDatatypeMultiLineText:
					if (calculatedPropertyDataType == MFDataType.MFDatatypeMultiLineText || calculatedPropertyDataType == MFDataType.MFDatatypeText)
					{
						string valueToSet = expandedPlaceholderTemplate.Text;
						// Old text is combined only when it is non-empty. For example, old "A" and
						// new "B" give "A\nB", or "B\nA" when addToBeginnig is set.
						if (saveOldValues && obj.HasValue(this.SetValueTo) && obj.GetPropertyText(this.SetValueTo) != "")
						{
							var oldValue = obj.GetPropertyText(this.SetValueTo);
							if (this.addToBeginnig)
							{
								valueToSet = $"{valueToSet}{Environment.NewLine}{oldValue}";
							}
							else
							{
								valueToSet = $"{oldValue}{Environment.NewLine}{valueToSet}";
							}

						}
						obj.SetProperty(this.SetValueTo, calculatedPropertyDataType, valueToSet);
						break;
					}
					try
					{
						// Commas become dots so that a decimal comma parses. For example, "1,5*2"
						// becomes "1.5*2" and computes to 3. Any text that contains "%" clears the
						// property instead of being computed.
						var resultNumber = expandedPlaceholderTemplate.Text.Replace(",", ".");
						if (resultNumber.Contains("%"))
                        {
							obj.SetProperty(this.SetValueTo, calculatedPropertyDataType, null);
						}
                        else
                        {
							var dt = new DataTable();
							// Compute evaluates the whole string as an expression, so "2+3*4"
							// gives 14. The returned object, such as an int, decimal or double, is
							// passed straight to SetProperty.
							var result = dt.Compute(resultNumber, "");
							obj.SetProperty(this.SetValueTo, calculatedPropertyDataType, result);
						}
						
					}
					catch (Exception e)
					{
						this.Logger.Error(e, "Expression for property {0} is not valid. Please check Property Calculators configurations.", SetValueTo.ToString());
						obj.SetProperty(this.SetValueTo, calculatedPropertyDataType, null);
					}
					break;
				case MFDataType.MFDatatypeMultiSelectLookup:
				case MFDataType.MFDatatypeLookup:
					// The expansion is repeated here so that typed Lookup values can be read.
					// GroupBy on Item keeps the first lookup per item ID, so items 5, 5, 7 become
					// 5, 7.
					IEnumerable<Lookup> lookupPropertyValues = null;

					if (this.valuesFromObject == null)
					{
						lookupPropertyValues = obj.ExpandPlaceholders
						(
							this.expression,
							placeholderTemplateSettings
						)
						.GetExpandedValues<Lookup>().GroupBy(l => l.Item).Select(g => g.First());
					}
					else 
					{
						lookupPropertyValues = this.valuesFromObject.ExpandPlaceholders
						(
							this.expression,
							placeholderTemplateSettings
						)
						.GetExpandedValues<Lookup>().GroupBy(l => l.Item).Select(g => g.First());

					}




					if (calculatedPropertyDataType == MFDataType.MFDatatypeLookup)
					{
						// A single lookup is cleared first and then receives only the first
						// non-null lookup; if there is none, it stays empty.
						obj.SetProperty(this.SetValueTo, MFDataType.MFDatatypeLookup, null);
						PropertyValue propertyValue = obj.GetProperty(this.SetValueTo);
						foreach (var lookupPropertyValue in lookupPropertyValues.Where(lu => lu != null))
						{
							Lookups lookups = new Lookups();
							lookups.Add(-1, lookupPropertyValue);
                            propertyValue.Value.SetValue(propertyValue.Value.DataType, lookups);
                            obj.SetProperty(propertyValue);
							break;
						}
						break;
					}

					// The property is cleared unless old values are kept and a value already
					// exists, so existing selections survive only in that case.
					if (!this.saveOldValues || !obj.HasValue(this.SetValueTo))
					{
						obj.SetProperty(this.SetValueTo, MFDataType.MFDatatypeMultiSelectLookup, null);
					}

					PropertyValue valuesOnProperty = obj.GetProperty(this.SetValueTo);
					Lookups existingLookups = new Lookups();

					// Without this check an empty property would not be read, and the empty
					// Lookups created above would be used instead.
					if (obj.HasValue(this.SetValueTo))
					{
                        existingLookups = valuesOnProperty.Value.GetValueAsLookups();
					}

					// Add new selections
					foreach (var lookupPropertyValue in lookupPropertyValues.Where(lu => lu != null))
					{
						// Items that are already selected are skipped, so merging never duplicates
						// them. The property is rewritten after every lookup, whether or not that
						// lookup was added.
						if (existingLookups.GetLookupIndexByItem(lookupPropertyValue.Item) == -1)
						{
							existingLookups.Add(-1, lookupPropertyValue);
						}
                        valuesOnProperty.Value.SetValue(valuesOnProperty.Value.DataType, existingLookups);
                        obj.SetProperty(valuesOnProperty);
					}

					break;
			}
		}	
	}
}
