/*
 * Holds a public, mutable default label taken from the string table.
 */
using App.Text;

namespace App.Meshing 
{ 
    public static class ReaderDefaults
    {
        public static string DefaultLabel = StringTable.CachedText123();
    }
}
