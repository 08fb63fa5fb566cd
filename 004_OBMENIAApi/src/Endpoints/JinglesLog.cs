
/*
 * Declares one empty class that holds no state or behavior.
 */
namespace OBMENIA.Api.Endpoints

{
	/// <summary>
	/// Sealed, so no other class can derive from it.
	/// </summary>
	public sealed class JinglesLog { }


}
