using System;
using System.IO;
using System.Net;

namespace Renmeza.Torridon.ModuleSelector
{
    class DownloadModuleUpdates
    {
        /// <summary>
        /// Downloads an update file frmo the given ModuleUpdateInfo to the given path
        /// </summary>
        /// <param name="Update"></param>
        /// <param name="Path"></param>
        internal static void DownloadUpdate(ModuleUpdateInfo Update, string Path)
        {
            // get the path to the file
            string Link = Update.PackageLink;
            string FileName;

            int LastIndex = Link.LastIndexOf('/');

            // A link with no '/' or ending in '/' has no file name to take, so the fixed name is
            // used instead.
            if (LastIndex != -1 && LastIndex != Link.Length - 1)
            {
                //can ge the file path from the link
                FileName = Link.Substring(LastIndex + 1);
                // Only encoded spaces are decoded; for example ".../packs/Module%20Pack.zip" gives
                // "Module Pack.zip".
                FileName = FileName.Replace("%20", " ");
                FileName = System.IO.Path.GetFileName(FileName.Replace('\\', '/'));   //the name alone, so the file stays in the folder
            }
            else
            {
                //generate a default file name from the parent package name
                //should never occur but safety in case of future issues
                FileName = "Galterel Update Pack.zip";
            }

            //download the actual file
            using (WebClient Client = new WebClient())
                Client.DownloadFile(Link, System.IO.Path.Combine(Path, FileName));
        }
    }
}
