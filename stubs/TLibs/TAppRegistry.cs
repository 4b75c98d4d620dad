// Stand-in for TAppRegistry and DynamicAppCache of the maker's TLibs library (not to be had): the
// application's settings, by section and name, kept in the table appregistry (the name "" is a
// section's default value), and the log of the SQL that connections run while "Config/DynamicLog" is yes.
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace TLibs
{
    public static class TAppRegistry
    {
        /// <summary>The setting's value, "" when there is none.</summary>
        public static string Read(string section, string name) =>
            Convert.ToString(new TConnection().ExecScalar("select value from appregistry where section = @s and name = @n",
                new MySqlParameter("s", section), new MySqlParameter("n", name)));
    }

    public static class DynamicAppCache
    {
        public static bool DynamicLog => TAppRegistry.Read("Config", "DynamicLog") == "yes";
        /// <summary>The last statement logged.</summary>
        public static string DynamicSql = "";
        /// <summary>The statements logged, and how many there were at start.</summary>
        public static readonly List<string> DynamicLog2 = new List<string>();
        public static int DynamicLog2EntryCount;
    }
}
