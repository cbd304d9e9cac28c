/*
 * Loads the GUI's images once and shares them through one instance. The first read of Instance
 * builds the object, and its constructor loads an optional logo from the working directory and two
 * progress icons bundled as resources.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace com.Zaltavex.ChipDnaClientGui
{
    public class FileLoader
    {
        private const string CustomLogoFilename = "logo.png";

        //Static initializers are executed
        //in the order they are declared
        //before the Instance property is called
        private static class FileLoaderCreator
        {
            internal static FileLoader Instance { get { return instance; } }
            private static readonly FileLoader instance = new FileLoader();
        }
        private static readonly FileLoader _instance;
        
        /// <summary>
        /// Stays null when logo.png is absent or fails to load, so callers must handle a missing
        /// logo.
        /// </summary>
        public BitmapImage CustomLogoImage { get; private set; }
        public BitmapImage ProgressGreenTick { get; private set; }
        public BitmapImage ProgressRedCross { get; private set; }
        
        private FileLoader()
        {
            LoadFiles();
        }

        /// <summary>
        /// Reading this triggers the nested class's one-time initializer, so the images load on
        /// first use and later reads return the same object.
        /// </summary>
        public static FileLoader Instance { get { return FileLoaderCreator.Instance; } }

        private void LoadFiles()
        {
            // File.Exists resolves the relative name against the current directory, the same
            // folder the Uri below is built from.
            if (File.Exists(CustomLogoFilename))
            {
                try
                {
                    // The name is expanded to a full path so the Uri is an absolute file Uri,
                    // unlike the relative resource Uris below.
                    var uri = new Uri(Path.Combine(Environment.CurrentDirectory, CustomLogoFilename));
                    CustomLogoImage = new BitmapImage(uri);
                }
                catch (Exception)
                {
                    //ignored
                }
            }

            // These pack Uris name images inside the ChipDnaClientGui assembly, so they load
            // whatever the working directory. Unlike the logo, a failure here is not caught and
            // propagates out of the constructor.
            ProgressGreenTick = new BitmapImage(new Uri("/ChipDnaClientGui;component/Resources/Green_tick.png", UriKind.Relative));
            ProgressRedCross = new BitmapImage(new Uri("/ChipDnaClientGui;component/Resources/Red_cross.png", UriKind.Relative));
        }
    }
}
