using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using KVDT.Services;
using Xunit;

namespace KVDT.Tests
{
    /// <summary>Runs against the build's mail-program stand-in (stubs/mapi32.c), which writes into KVDT_MAIL_OUTBOX.</summary>
    public class MailTests
    {
        [Fact]
        public void SendMail_ZipsThePseudonymizedFileAndHandsItToTheMailProgram()
        {
            string dir = KvdtFile.TempDir();
            string outbox = Directory.CreateDirectory(Path.Combine(dir, "outbox")).FullName;
            Environment.SetEnvironmentVariable("KVDT_MAIL_OUTBOX", outbox);
            string con = KvdtFile.Write(Path.Combine(dir, "Z0512_pseudo.con"), KvdtFile.Header("42023"));

            using (MainForm form = FormAccess.NewForm())
            {
                FormAccess.Set(form, "_pseudonymizedFilePath", con);
                FormAccess.Set(form, "_selectedFile", new ConFileItem { QuarterText = "23/4" });
                FormAccess.Call(form, "BtnSendMail_Click", null, EventArgs.Empty);

                Assert.StartsWith("✓  E-Mail-Programm geöffnet.", FormAccess.Get<Label>(form, "_lblMailStatus").Text);
            }

            string zip = Path.Combine(dir, "Z0512_pseudo.zip");
            using (ZipArchive archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "Z0512_pseudo.con" }, archive.Entries.Select(e => e.FullName));
            string mail = File.ReadAllText(Directory.GetFiles(outbox).Single());
            Assert.Contains("To: info@tornerix.example <SMTP:info@tornerix.example>", mail);
            Assert.Contains("Subject: KVDT-Abrechnung 23/4 – pseudonymisiert", mail);
            Assert.Contains("Attachment: Z0512_pseudo.zip (" + new FileInfo(zip).Length + " bytes)", mail);
        }

        [Fact]
        public void OpenMailDialog_MailProgramRefuses_ThrowsNamingTheCode()
        {
            Environment.SetEnvironmentVariable("KVDT_MAIL_OUTBOX", KvdtFile.TempDir());
            var ex = Assert.Throws<InvalidOperationException>(() =>
                MailService.OpenMailDialog("a@b.example", "s", "b", Path.Combine(KvdtFile.TempDir(), "fehlt.zip")));
            Assert.Contains("11", ex.Message);
        }
    }
}
