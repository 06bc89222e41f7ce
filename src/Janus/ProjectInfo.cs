/*
 * Exposes a shared ProjectInfo instance whose version property returns the stored version string,
 * or "0.0" when that string is empty.
 */
namespace Janus.ProjectInfo {
    public class ProjectInfo
    {
        public static readonly ProjectInfo ProgInfo = new ProjectInfo();

        string _version = "3.4.1";

        public string version
        {
            get
            {
                if (_version.Length > 0)
                {
                    return _version;
                }
                else
                {
                    return "0.0";
                }
            }
        }
    }
}
