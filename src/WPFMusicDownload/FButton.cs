/*
 * A Button subclass that adds no members of its own.
 */
using System.Windows.Controls;

namespace WPFMusicDownload
{
    public class FButton : Button
    {
    }
}
