/*
 * Holds an item name and an image name, both set by the constructor and changeable through their
 * setters.
 */
namespace CameraTools {
    public class ImageStringModeEntry {
        public string ItemName {
            get;
            set;
        }

        public string ImageName {
            get;
            set;
        }

        public ImageStringModeEntry(string name, string imagename) {
            ItemName = name;
            ImageName = imagename;
        }
    }
}
