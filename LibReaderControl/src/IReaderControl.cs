/*
 * Declares the COM-visible contract for driving a reader instrument: connecting and shutting down,
 * moving the tray, reading its id and status, scanning a chamber, and shaking.
 */
using System.Runtime.InteropServices;

namespace LibReaderControl
{
    [ComVisible(true), GuidAttribute("D7755514-1D7F-4934-A9A1-D85A9C95C115")]
    public interface IReaderControl
    {
        byte connect();

        void shutdown();

        void open_tray();

        void close_tray();

        string get_reader_id();

        string get_reader_status();

        void scan(string chamber_id, float z_value, int red_led_expo, int blue_led_expo, int green_led_expo, bool is_sapphire);

        void shake(bool is_sapphire, int minutes);
    }
}
