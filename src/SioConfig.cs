/*
 * Serial settings; these defaults are used when no saved file exists.
 */
namespace Peldevia.Driver
{
    public class SioConfig
    {
        public string Port = "COM1";
        public int Baud = 115200;
    }
}
