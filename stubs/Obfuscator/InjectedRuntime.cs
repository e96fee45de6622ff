// Stand-in for the two classes the obfuscator injected into the shipped build; they are not the
// library's code. It only lets DllImportdy compile: the init does nothing and the string lookup
// decodes nothing.
namespace cJxwT5Abi5ieaPFhYb
{
    internal static class VGBw0HDkD6ecRxNgrT
    {
        internal static void cnouMS1zU46rN()
        {
        }
    }
}

namespace btFy13pd5uf4WC4h18
{
    internal static class kgbOBx7BanbFa22Hp9
    {
        internal static string ol99ukmDA(int index)
        {
            return string.Empty;
        }
    }
}
