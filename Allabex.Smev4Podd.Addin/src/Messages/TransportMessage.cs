/*
 * Holds one message's LINK, sender, recipient, delivery status and error.
 */
using System.Diagnostics;

namespace Allabex.Smev4Podd.Addin.Messages
{
    [DebuggerDisplay("#{this.LINK} From:{this.From} To:{this.To} Status:{this.Status}")]
    public class TransportMessage
    {
        private string _error;

        public int LINK { set; get; }
        public string From { set; get; }
        public string To { set; get; }
        public string Status { set; get; }
        public string Error
        {
            get => _error;
            set
            {
                // Blank error text becomes null and leaves Status as it is. Non-blank text forces
                // Status to ERROR, so a later Status assignment overrides it.
                _error = (string.IsNullOrWhiteSpace(value)) ? null : value;
                if (!string.IsNullOrWhiteSpace(_error))
                    this.Status = "ERROR";
            }
        }
    }
}
