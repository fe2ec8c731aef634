/*
 * Declares a startup mode and a four-valued switch state: on, off, opening and closing.
 */
namespace GalriVik.DataLayer
{
    public enum StartupType
    {
        normal,
        adaptorcall_createqrcode
    }

    public enum swstate
    {
        em_on,
        em_off,
        em_opening,
        em_closing
    }


}
