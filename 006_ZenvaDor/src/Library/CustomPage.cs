/*
 * WPF page base: Submit returns false unless overridden; error holds a message.
 */
using System.Threading.Tasks;

namespace ZenvaDor.Library
{
    public class CustomPage : System.Windows.Controls.Page
    {
        public string error;

        public virtual async Task<bool> Submit()
        {
            return false;
        }
    }
}
