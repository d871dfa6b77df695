/*
 * Produces a text spinner: each read of Message advances count and returns one of 16
 * five-character frames. The frames show a dash bar sliding right, a blank frame, the bar sliding
 * back left, then another blank frame.
 */
namespace Telreria.TechClient
{
    public class WaitingMessage
    {
        public int count = 0;
        public string Message
        {
            get
            {
                string ret = "";
                // Incrementing before the switch makes the first read return frame 1, "--   ".
                // Past int.MaxValue in an unchecked context, count turns negative, the remainder
                // is negative, no case matches, and "" is returned.
                count++;
                switch (count % 16)
                {
                    case 0: ret = "-    "; break;
                    case 1: ret = "--   "; break;
                    case 2: ret = "---  "; break;
                    case 3: ret = " --- "; break;
                    case 4: ret = "  ---"; break;
                    case 5: ret = "   --"; break;
                    case 6: ret = "    -"; break;
                    case 7: ret = "     "; break;
                    case 8: ret = "    -"; break;
                    case 9: ret = "   --"; break;
                    case 10: ret = "  ---"; break;
                    case 11: ret = " --- "; break;
                    case 12: ret = "---  "; break;
                    case 13: ret = "--   "; break;
                    case 14: ret = "-    "; break;
                    case 15: ret = "     "; break;
                }
                return ret;
            }
        }
    }
}
