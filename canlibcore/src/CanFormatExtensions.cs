/*
 * Formats CAN traffic as text: data bytes become separated hex pairs, IDs get flag prefixes, and
 * the two are joined into "ID#data" lines.
 */
using System.Collections.Generic;
using System.Linq;

namespace de.fenletec.canlibcore
{
    public static class CanFormatExtensions
    {
        public static string FormatAsCanData(this IEnumerable<byte> dataBytes, string byteFormatString = "X2", string dataByteSeparator = ".")
        {
            if (dataBytes is null)
            {
                return "";
            }
            return string.Join(dataByteSeparator, dataBytes.Select(b => b.ToString(byteFormatString)));
        }
        public static string FormatCanId(this uint canId)
        {
            // The flag bits sit above the identifier bits, so each is tested before masking; for
            // example 0xC0000123 gives "R00000123x".
            var extended = (canId & ICanDevice.CANID_EXTENDED) == ICanDevice.CANID_EXTENDED;
            var isRemoteRequest = (canId & ICanDevice.CANID_REMOTEREQUEST) == ICanDevice.CANID_REMOTEREQUEST;
            var isError = (canId & ICanDevice.CANID_ERROR_FRAME) == ICanDevice.CANID_ERROR_FRAME;

            // Standard IDs keep only the low 11 bits and print as four hex digits, so 0x123 gives
            // "0123".
            var canIdText = extended ? $"{canId & ICanDevice.CANID_MASK_X:X8}x" : $"{canId & ICanDevice.CANID_MASK_STD:X4}";
            return (isError ? "E" : "") + (isRemoteRequest ? "R" : "") + canIdText;
        }
        public static string FormatCanMessage(this IEnumerable<byte> dataBytes, uint canId)
        {
            // Null data yields "ID#" with nothing after the hash.
            return FormatCanId(canId) + "#" + FormatAsCanData(dataBytes);
        }
    }
}
