/*
 * ParseData holds one texture's path, hash and extension; TexturesData wraps a list of them.
 */
using System.Collections.Generic;

namespace RenderFarm {
    public class ParseData {
        public string path { get; set; }
        public string hash { get; set; }
        public string ext { get; set; }

        public ParseData(string newPath, string newHash, string newExt) {
            path = newPath;
            hash = newHash;
            ext = newExt;
        }
    }

    public class TexturesData {
        /// <summary>
        /// Null until set, since the constructor leaves it unassigned.
        /// </summary>
        public List<ParseData> textures { get; set; }

        public TexturesData() {
        }
    }
}
