using System.Configuration;
using System.IO;

namespace UnionMallSync
{
    /// <summary>
    /// Syncs the shop's photos to the union mall: copies the photos of the SourcePath folder into
    /// the TargetPath folder.
    /// </summary>
    public class Process
    {
        /// <summary>
        /// Set to end a run; it is checked before each file.
        /// </summary>
        public volatile bool StopFlag;

        /// <summary>
        /// Copies each file that the target folder lacks, or holds in an older version. A missing
        /// folder throws.
        /// </summary>
        public void Exec()
        {
            string target = ConfigurationManager.AppSettings["TargetPath"];
            foreach (string file in Directory.GetFiles(ConfigurationManager.AppSettings["SourcePath"]))
            {
                if (StopFlag)
                {
                    return;
                }
                string copy = Path.Combine(target, Path.GetFileName(file));
                if (!File.Exists(copy) || File.GetLastWriteTimeUtc(copy) < File.GetLastWriteTimeUtc(file))
                {
                    File.Copy(file, copy, true);
                }
            }
        }
    }
}
