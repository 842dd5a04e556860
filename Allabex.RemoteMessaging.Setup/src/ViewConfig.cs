/*
 * Holds optional window settings: title text, icon, and nullable size and location.
 */
using System.Drawing;


namespace Allabex.RemoteMessaging.Setup
{
    public class ViewConfig
    {
        public ViewConfig()
        {
        }


        public string Text { get; set; }
        public Icon Icon { get; set; }
        public Size? Size { get; set; }
        public Point? Location { get; set; }
    }


}
