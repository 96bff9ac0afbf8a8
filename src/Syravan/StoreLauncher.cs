/*
 * Holds a language code, defaulting to "kor", and a drive letter, defaulting to '\0'.
 */
namespace Syravan
{
	public class StoreLauncher
	{
		public string language { get; set; } = "kor";
		public char drive { get; set; } = default;
	}
}
