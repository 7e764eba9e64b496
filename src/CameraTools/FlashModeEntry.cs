/*
 * Hold display data for list items: FlashModeEntry pairs a camera flash mode with an item name and
 * an image name, and StringEntryBinding wraps a single name string.
 */
using Microsoft.Devices;

namespace CameraTools {
    public class FlashModeEntry {
        public string ItemName {
            get;
            set;
        }

        public string ImageName {
            get;
            set;
        }

        public FlashModeEntry(FlashMode mode, string name, string imagename) {
            ItemName = name;
            flashMode = mode;
            ImageName = imagename;
        }

        public FlashMode flashMode;
    }

    public class StringEntryBinding {
        public string EntryName {
            get;
            set;
        }

        public StringEntryBinding(string name) {
            EntryName = name;
        }
    }
}
