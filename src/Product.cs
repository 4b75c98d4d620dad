/*
 * Mutable record of an unsigned id, a code and a name. Its properties read and write their backing
 * fields directly with no checks, so unset strings stay null.
 */
namespace AmsServer
{
    public class Product
    {
        private uint id;
        private string code;
        private string name;

        public Product()
        {
        }

        public uint Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string Code
        {
            get { return this.code; }
            set { this.code = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }
    }
}
