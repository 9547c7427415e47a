/*
 * Names sixteen LED colors, numbered implicitly from 0 for Black up to 15 for Orange.
 */
namespace de.fenletec.RFIDTaster
{
    public enum LedColor
    {
        Black,
        White,
        Red,
        Green,
        Blue,
        Yellow,

        Cyan,
        Magenta,

        Chartreuse,
        Darkorange,
        Springgreen,
        Azur,
        Rose,
        Violet,
        Turquoise,
        Orange
    }
}
