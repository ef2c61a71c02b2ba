/*
 * Checks that CheckandSetLaa sets the flag once, leaves a non-PE file unchanged, and logs both a
 * foreign file and a missing one.
 */
using System.IO;
using settlers_installer.shared.constants;
using settlers_installer.shared.exe;
using Xunit;

namespace settlers_installer.shared.Tests
{
    public class ExeTests
    {
        private static readonly string ExePath = Constants.S4HE_AppPath + @"\S4_Main.exe";

        [Fact]
        public void CheckandSetLaaSetsTheFlagOnceAndLogsAMissingOrForeignFile()
        {
            byte[] image = new byte[0x100];
            for (int i = 0; i < image.Length; i++)
                image[i] = (byte)i;
            // Points the PE offset to 0x80, where the signature goes; the Characteristics field
            // then lies at 0x80 + 22 = 0x96.
            image[0x3C] = 0x80; image[0x3D] = 0; image[0x3E] = 0; image[0x3F] = 0;
            image[0x80] = (byte)'P'; image[0x81] = (byte)'E'; image[0x82] = 0; image[0x83] = 0;
            // Characteristics is 0x0102 little-endian, with the large address aware bit clear.
            image[0x96] = 0x02; image[0x97] = 0x01;
            File.WriteAllBytes(ExePath, image);

            Exe.CheckandSetLaa();
            // Setting bit 0x0020 turns 0x0102 into 0x0122, which changes only the low byte.
            image[0x96] = 0x22;
            Assert.Equal(image, File.ReadAllBytes(ExePath));
            Exe.CheckandSetLaa();
            Assert.Equal(image, File.ReadAllBytes(ExePath));

            // An all-zero file gives PE offset 0, where the signature check fails, so nothing is
            // written.
            File.WriteAllBytes(ExePath, new byte[0x100]);
            Exe.CheckandSetLaa();
            Assert.Equal(new byte[0x100], File.ReadAllBytes(ExePath));

            File.Delete(ExePath);
            Exe.CheckandSetLaa();
            string log = File.ReadAllText(Constants.S4HE_AppPath + @"\.settlers-united\.hdpatch\installer.log");
            Assert.Contains("Not a PE file: " + ExePath, log);
            Assert.Contains("Large address aware flag not set on " + ExePath, log);
        }
    }
}
