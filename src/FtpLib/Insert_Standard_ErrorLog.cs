/*
 * Offers a static Insert call taking two strings; its body performs no action.
 */
namespace FtpLib
{
    public class Insert_Standard_ErrorLog
    {
        public static void Insert(string x, string y)
        {

        }
    }
}
