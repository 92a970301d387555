using System.IO;

namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// Content and filename (Path) to a file
    /// </summary>
    public class FileInfo
    {
        /// <summary>
        /// This class has the same name as System.IO.FileInfo, and this file imports System.IO.
        /// Inside this namespace the short name resolves to this class.
        /// </summary>
        private string _file;
        private string _content;

        /// <summary>
        /// Gets or sets the filename.
        /// </summary>
        public string File
        {
            get
            {
                return _file;
            }

            set
            {
                _file = value;
            }
        }

        /// <summary>
        /// Gets or sets the content.
        /// </summary>
        public string Content
        {
            get
            {
                return _content;
            }

            set
            {
                _content = value;
            }
        }

        /// <summary>
        /// Contructor of FileInfo which requires a filename and a content for this file.
        /// </summary>
        /// <param name="file">The filename.</param>
        /// <param name="content">The content.</param>
        public FileInfo(string file, string content)
        {
            // Neither argument is checked, so a null path or content is stored as given.
            _file = file;
            _content = content; 
        }
    }
}
