namespace PropertyCalculator
{
	/// <summary>
	/// Value types of a PropertyCondition. PropertyCondition.ValueType stores the name as text, so
	/// callers compare against ToString().
	/// </summary>
	public enum PropertyConditionValueType
	{
		Constant,
		Dynamic
	}
}
