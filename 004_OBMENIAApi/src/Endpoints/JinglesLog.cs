using OBMENIA.Core.Models;
using OBMENIA.Core.SoundMachine;
using OBMENIA.Core.SoundMachine.Automation;

namespace OBMENIA.Api.Endpoints

{
	/// <summary>
	/// Empty marker type; its full name serves as the logger category for
	/// ILogger&lt;JinglesLog&gt;.
	/// </summary>
	public sealed class JinglesLog { }


}
