using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace ValnoLin.Helper
{
    class Root
    {
        /// <summary>
        /// The fixed folder is used if it exists. Otherwise the VALNOLIN variable is tried, and if
        /// that is unset, Path.Combine throws and the fixed folder is created.
        /// </summary>
        public static string GetPath(string fileName)
        {
            string path = "C:\\ELRIVIO\\valnolin\\" + fileName;

            string folder = Path.GetDirectoryName(path);
            if (!Directory.Exists(folder))
            {

                try
                {
                    path = Path.Combine(Environment.GetEnvironmentVariable("VALNOLIN"), fileName);
                }
                catch
                {
                    Directory.CreateDirectory(folder);
                    path = folder + "\\" + fileName;
                }
            }

            return path;
        }

        /// <summary>
        /// Creates a named subfolder under the fixed base folder; CreateDirectory also creates any
        /// missing parents.
        /// </summary>
        public static void CreatePath(string name)
        {
            string folder = "C:\\ELRIVIO\\valnolin\\" + name + "\\";

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }
    }
}
