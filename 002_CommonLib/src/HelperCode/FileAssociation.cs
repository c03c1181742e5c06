/*
 * Plain settable record that ties a file extension to a ProgId, a description and an executable
 * path.
 */
namespace CommonLib.HelperCode
{
    public class FileAssociation
    {
        public string Extension { get; set; }
        public string ProgId { get; set; }
        public string FileTypeDescription { get; set; }
        public string ExecutableFilePath { get; set; }
    }
}
