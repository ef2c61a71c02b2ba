/*
 * Edits the game executable in place so that its PE header marks it large address aware.
 */
using System.IO;
using settlers_installer.shared.constants;
using settlers_installer.shared.log;

namespace settlers_installer.shared.exe
{
    public static class Exe
    {
        /// <summary>
        /// The IMAGE_FILE_LARGE_ADDRESS_AWARE bit of the COFF Characteristics field.
        /// </summary>
        private const ushort ImageFileLargeAddressAware = 0x0020;

        // Sets IMAGE_FILE_LARGE_ADDRESS_AWARE in the COFF header of the game's exe.
        public static void CheckandSetLaa()
        {
            string path = Constants.S4HE_AppPath + "\\S4_Main.exe";
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
                using (BinaryReader reader = new BinaryReader(stream))
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // Offset 0x3C of the DOS header holds the file offset of the PE signature.
                    stream.Position = 0x3C;
                    int peOffset = reader.ReadInt32();
                    stream.Seek(peOffset, SeekOrigin.Begin);
                    // The signature "PE\0\0" read as a little-endian uint.
                    if (reader.ReadUInt32() != 0x00004550)
                    {
                        Logger.LogError("Not a PE file: " + path);
                        return;
                    }
                    // Characteristics follows the 4-byte signature and the Machine,
                    // NumberOfSections, TimeDateStamp, PointerToSymbolTable, NumberOfSymbols and
                    // SizeOfOptionalHeader fields, 22 bytes in all.
                    stream.Seek(peOffset + 22, SeekOrigin.Begin);
                    ushort characteristics = reader.ReadUInt16();
                    // Writes only when the bit is clear, so a second call leaves the file
                    // untouched.
                    if ((characteristics & ImageFileLargeAddressAware) == 0)
                    {
                        stream.Seek(peOffset + 22, SeekOrigin.Begin);
                        writer.Write((ushort)(characteristics | ImageFileLargeAddressAware));
                    }
                }
            }
            catch (IOException e)
            {
                Logger.LogError("Large address aware flag not set on " + path + ": " + e.Message);
            }
        }
    }
}
