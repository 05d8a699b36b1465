// Stand-in for the string table that the program's own build hides its strings in.
// It decodes nothing: every id gives null, so what rests on a hidden string stays as the code has it.
namespace eibMRcQ0Ks0IoRspGg
{
    internal static class e4C95TCrIaf4yGe7oL
    {
        internal static string e6ehhpDAp(int id) => null;
    }
}
