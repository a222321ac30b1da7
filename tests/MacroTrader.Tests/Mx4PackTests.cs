/*
 * Round-trips an mx4 pack through FileMx4Manager.WriteToFile and ReadFromFile, and checks that
 * files that are not a whole pack fail to read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ShareLib.Mx4Manager;
using Xunit;

namespace MacroTrader.Tests
{
    public class Mx4PackTests
    {
        /// <summary>
        /// The pack covers cases the format must keep apart: raw bytes up to 255, an empty content,
        /// a non-ASCII display name, an empty file list and an indicator list left null.
        /// </summary>
        private static FileMx4Manager NewPack()
        {
            FileMx4Manager pack = new FileMx4Manager();
            pack.filepack.sSignature = "MX4";
            pack.filepack.listSets = new List<FilePackInfo> { new FilePackInfo { sFilename = "Scalper.set", sDisplayname = "Scalper", sContent = Encoding.ASCII.GetBytes("int:Lots:1::Lot size=2\r\n") } };
            pack.filepack.listExperts = new List<FilePackInfo>
            {
                new FilePackInfo { sFilename = "Scalper.ex4", sDisplayname = "Scalper", sContent = new byte[] { 0, 1, 2, 255 } },
                new FilePackInfo { sFilename = "Scalper.ex5", sDisplayname = "Scalper é", sContent = new byte[0] },
            };
            pack.filepack.listFiles = new List<FilePackInfo>();
            return pack;
        }

        [Fact]
        public void WrittenPackReadsBackWithEveryFile()
        {
            string sFile = Path.Combine(TestFolders.NewFolder(), "Scalper.mx4");
            NewPack().WriteToFile(sFile);

            FileMx4Manager read = new FileMx4Manager();
            read.ReadFromFile(sFile);

            Assert.Equal("MX4", read.filepack.sSignature);
            Assert.Equal("int:Lots:1::Lot size=2\r\n", Encoding.ASCII.GetString(read.filepack.listSets[0].sContent));
            Assert.Equal(new[] { "Scalper.ex4", "Scalper.ex5" }, read.filepack.listExperts.ConvertAll(x => x.sFilename));
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, read.filepack.listExperts[0].sContent);
            Assert.Equal("Scalper é", read.filepack.listExperts[1].sDisplayname);
            Assert.Empty(read.filepack.listExperts[1].sContent);
            // An empty list reads back empty while the unset indicator list reads back null, so
            // the two are not merged.
            Assert.Empty(read.filepack.listFiles);
            Assert.Null(read.filepack.listIndicators);
        }

        [Fact]
        public void BrokenPackThrows()
        {
            string sFolder = TestFolders.NewFolder();
            string sText = Path.Combine(sFolder, "text.mx4");
            File.WriteAllText(sText, "[Expert]\r\nLots=1\r\n");
            string sCut = Path.Combine(sFolder, "cut.mx4");
            NewPack().WriteToFile(sCut);
            byte[] bytes = File.ReadAllBytes(sCut);
            // Dropping the last three bytes leaves a pack that ends before the size it states.
            File.WriteAllBytes(sCut, bytes[..^3]);

            // A plain text file and the cut pack must both throw; ThrowsAny accepts any exception
            // type.
            Assert.ThrowsAny<Exception>(() => new FileMx4Manager().ReadFromFile(sText));
            Assert.ThrowsAny<Exception>(() => new FileMx4Manager().ReadFromFile(sCut));
        }
    }
}
