/*
 * Fixed list of CAN bus bitrate choices for selection lists. Each item pairs a display label with
 * its rate in bits per second, and ToString returns the label so a list control shows readable
 * text while the code reads Value.
 */
namespace de.fenletec.RFIDTaster
{
    public class CanBaudrateItem
    {
        public string Text { get; set; }
        public int Value { get; set; }

        /// <summary>
        /// List controls display items through ToString, so this makes the label appear instead of
        /// the type name.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }

        public static object[] Choices
        {
            get
            {
                // A new array is built on every access, so callers can't share or alter each
                // other's list. The labels 33kbps and 83kbps stand for the rounded rates 33333 and
                // 83333.
                return new CanBaudrateItem[] {
                    new CanBaudrateItem(){ Text = "5kbps", Value = 5000},
                    new CanBaudrateItem(){ Text = "10kbps", Value = 10000},
                    new CanBaudrateItem(){ Text = "20kbps", Value = 20000},
                    new CanBaudrateItem(){ Text = "33kbps", Value = 33333},
                    new CanBaudrateItem(){ Text = "50kbps", Value = 50000},
                    new CanBaudrateItem(){ Text = "83kbps", Value = 83333},
                    new CanBaudrateItem(){ Text = "100kbps", Value = 100000},
                    new CanBaudrateItem(){ Text = "125kbps", Value = 125000},
                    new CanBaudrateItem(){ Text = "250kbps", Value = 250000},
                    new CanBaudrateItem(){ Text = "500kbps", Value = 500000},
                    new CanBaudrateItem(){ Text = "800kbps", Value = 800000},
                    new CanBaudrateItem(){ Text = "1Mbps", Value = 1000000}
                };
            }
        }
    }
}
