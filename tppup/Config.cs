/*
 * Holds the updater's fixed values: its window caption, the target program's name and executable
 * path, and the release info URL.
 */
namespace tppup
{
	public class Config
	{
		public const string SOFT_TITLE = "T++ Updater";
		public const string TARGET_SOFT_NAME = "T++";
		public const string TARGET_SOFT_PROCESS_NAME = @".\tpp.exe";
		public const string RELINFO_URL = "http://update-server.example/app/update/relinfo.xml";
	}
}
