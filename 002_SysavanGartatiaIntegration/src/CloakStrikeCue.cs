namespace Sysavan.Gartatia.Integration;

// Attack and charge notes can become due in the same rendered frame. Each note is reported
// once, the first time it is due.
internal struct CloakStrikeCue
{
    private int shown;

    // Bit 1 is the ordinary attack note, bit 2 the charge note. A negative second time means
    // there is no charge note.
    internal int Take(float time, float first, float second)
    {
        int due = (time >= first ? 1 : 0) | (second >= 0f && time >= second ? 2 : 0);
        // shown holds the bits already reported; a new value starts with none. When both notes are
        // due, the first call returns 3 and later calls return 0.
        int show = due & ~shown;
        shown |= due;
        return show;
    }
}
