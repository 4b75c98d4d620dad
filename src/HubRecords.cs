/*
 * Declares three value records made only of public fields; copying a TemplateRec copies the
 * Template array reference, not its bytes.
 */
namespace AmsServer
{
    public struct TemplateRec
    {
        public uint Id;
        public uint Sub;
        public byte[] Template;
    }

    public struct SubRec
    {
        public uint Id;
        public string Code;
        public string Name;
        public byte FingerAdmin;
        public uint Photo;
        public ulong RandNo;
        public string Filename;
    }

    public struct TimeDirectionRec
    {
        public int Time;
        public byte Direction;
    }
}
