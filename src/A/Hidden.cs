// The hidden string tables that TableController.Requests.cs reads, and the hidden constant tables IA and JA that
// BundledAssemblyLoader reads: declared without their values, so the jobs that read them stop there. C's own table,
// named C in the obfuscated build, is C_ here (C# forbids a member named as its class).
namespace A
{
    internal static class F
    {
        internal static string _v1303, _v2206, _v2567, _v4349, _v4416, _v4531, _v4606, _v4613, _v4620, _v4677, _v4730,
            _v4741, _v4748, _v4751, _v4760, _v4771, _v4810, _v4823, _v4850, _v4879, _v4894, _v4907, _v4942;
    }

    internal static class C
    {
        internal static string[] Select1;
        internal static char[] C_;
    }

    internal static class IA { private static int[] table; internal static int G(int index) => table[index]; }
    internal static class JA { private static string[] table; internal static string G(int index) => table[index]; }
}
