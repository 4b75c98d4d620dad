// Stand-in for the maker's TFileUtil library (not to be had): the storage of uploaded images, kept under the
// site's App_Data/Files as <folder>/<database>/<table>/<id><extension>, and image helpers.
using System;
using System.Drawing;
using System.IO;
using System.Web.Hosting;
using TLibs;

namespace TFileUtil
{
    public static class TFileManager
    {
        static string Root => Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Files");

        public static string FilePath(string saveFolder, string database, string table, uint id, string fileName) =>
            Path.Combine(Root, saveFolder, database, table, id + Path.GetExtension(fileName));

        /// <summary>The path of the stored file of image id, or empty when it is not stored.</summary>
        public static string StorageFilePath(TConnection connection, string saveFolder, string database, string table, uint id, string fileName)
        {
            string path = FilePath(saveFolder, database, table, id, fileName);
            return File.Exists(path) ? path : string.Empty;
        }
    }

    public static class BitmapSize
    {
        public static Size Get(byte[] data)
        {
            using (var image = Image.FromStream(new MemoryStream(data)))
                return image.Size;
        }
    }

    public static class Base64
    {
        public static string Encode(byte[] data) => Convert.ToBase64String(data);
    }
}
