using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace Tortabex
{
    /// <summary>
    /// The support ribbon button's unread dot: the button shows its base icon, or the icon with the
    /// badge while support has an unread answer. Does nothing until a button is attached.
    /// </summary>
    public static class RibbonSupportIcon
    {
        private static PushButton _button;
        private static BitmapSource _baseIcon;
        private static BitmapSource _badgedIcon;
        private static bool _unread;

        public static void Attach(PushButton button, BitmapSource baseIcon)
        {
            _button = button;
            _baseIcon = baseIcon;
            _badgedIcon = null;
            SetUnread(_unread);
        }

        public static void SetUnread(bool on)
        {
            _unread = on;
            if (_button == null || _baseIcon == null) return;
            try
            {
                if (on && _badgedIcon == null) _badgedIcon = RibbonLicenseManagerIcon.ComposeWithUpdateBadge(_baseIcon);
                _button.LargeImage = on ? _badgedIcon : _baseIcon;
            }
            catch
            {
                // The icon is cosmetic; a failed render leaves the current image.
            }
        }
    }
}
