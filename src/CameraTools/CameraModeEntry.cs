/*
 * Pairs a camera mode with a display name and an image name, all supplied through the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace CameraTools
{
    public class CameraModeEntry
    {

       
        /// <summary>
        /// Stores each argument unchanged, with no check for null or empty strings.
        /// </summary>
        public CameraModeEntry(MainPage.CameraMode mode, string name, string imagename)
        {
            ItemName = name;
            this.mode = mode;
            ImageName = imagename;
                
        }
        public string ItemName { get; set; }
        public string ImageName { get; set; }
        public MainPage.CameraMode mode;
    }

    
}
