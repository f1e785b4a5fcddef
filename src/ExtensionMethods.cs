/// <summary>
/// Uppercases a string with the current culture, letting callers compare file names without regard
/// to case.
/// </summary>
public static class ExtensionMethods
{
	public static string AcroToUpper( this string str )
	{
		return str.ToUpper();
	}
}
