/*
 * Finds texture paths in scene text, hashes each existing file with MD5 and rewrites the text so
 * those paths name hash-named files in the current directory. ParsePathsFromFile runs first: its
 * TexturesData feeds ChangePathToLocal, while missing or unreadable paths go into the caller's
 * error list. CreateTempPath picks a file under the system temp folder and creates its subfolder
 * if needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;

namespace RenderFarm {
    class FileHelper {

        /// <summary>
        /// With Multiline, ^ anchors at each line start; group 1 takes the path after an optional
        /// quote, allowing Cyrillic letters, spaces, slashes and some punctuation, up to the
        /// closing brace.
        /// </summary>
        private readonly string regexPattern = "^BitmapBuffer[\\s\\w{=]+\"?([\\w\\/\\.:\\-\\\\А-Яа-я\\s\\#\\(\\)\\,]+)[\\s\\w\";=]*\\}";
        private readonly RegexOptions options = RegexOptions.Multiline;

        public TexturesData ParsePathsFromFile(string fileContent, List<string> errorTextures) {
            List<ParseData> datas = new List<ParseData>();

            List<string> matches = new List<string>();
            foreach (Match m in Regex.Matches(fileContent, regexPattern, options)) {
                matches.Add(m.Groups[1].Value);
            }

            // Duplicates collapse so each file is checked and hashed once.
            matches = matches.Distinct().ToList();

            foreach (string match in matches) {
                // Missing and unreadable files go to errorTextures and are left out of the result,
                // so their paths are never rewritten.
                if (!File.Exists(match)) {
                    errorTextures.Add(match);
                    continue;
                }

                string hash = CalculateHash(match);
                if (hash == "") {
                    errorTextures.Add(match);
                    continue;
                }
                string ext = Path.GetExtension(match);
                datas.Add(new ParseData(match, hash, ext));
            }

            return new TexturesData { textures = datas };
        }

        string CalculateHash(string path) {
            byte[] hash;
            try {
                using (FileStream file = File.OpenRead(path)) {
                    MD5 md5 = MD5.Create();
                    hash = md5.ComputeHash(file);
                }
            } catch (Exception) {
                MessageBox.Show("Не удалось посчитать хеш для текстуры: " + path);
                // On a read failure the hash is empty and the texture is reported with the missing
                // ones.
                return "";
            }

            // Upper-case hex with the dashes removed, 32 characters for MD5's 16 bytes.
            return BitConverter.ToString(hash).Replace("-", string.Empty);
        }

        public string ChangePathToLocal(string fileContent, TexturesData texturesInfo) {
            string updatedFileContent = fileContent;

            for (int i = 0; i < texturesInfo.textures.Count; i++) {
                ParseData data = texturesInfo.textures[i];
                string localConvertPath = ".\\" + data.hash + data.ext;
                // Replaces every occurrence of the path, e.g. C:\tex\a.png hashed AB12 becomes
                // .\AB12.png, since the extension keeps its dot.
                updatedFileContent = updatedFileContent.Replace(data.path, localConvertPath);
            }

            return updatedFileContent;
        }

        public string CreateTempPath(string path, string sceneName) {
            string tempPath = Path.GetTempPath() + "Farm files\\";

            if (!Directory.Exists(tempPath)) {
                Directory.CreateDirectory(tempPath);
            }

            // A non-empty sceneName names the file; otherwise the source file name is kept, e.g.
            // D:\s\x.vrscene gives the temp folder plus Farm files\x.vrscene.
            if (sceneName != "") {
                return tempPath + sceneName + ".vrscene";
            }

            return tempPath + Path.GetFileName(path);
        }
    }
}
