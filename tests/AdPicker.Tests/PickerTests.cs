/*
 * Exercises AdPicker and ADPickerInternal by setting DSOP_SELECTION before each ShowDialog and
 * reading what the dialog returns. Private members are reached by reflection: the _adPicker field
 * gives the inner dialog, and TranslateDialogResultToSidString turns a returned path into an
 * account name. Because Select changes a process-wide variable, one test's selection would leak
 * into another if they overlapped.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.Windows.Forms;
using Xunit;

namespace OSIsoft.Setup.AdPicker.Tests
{
    /// <summary>
    /// Drives the picker through the Windows host's stand-in in stubs/, where the environment
    /// variable DSOP_SELECTION is what the person picks; the tests of this class run one at a time.
    /// </summary>
    public class PickerTests
    {
        // The SID path of BUILTIN\Administrators (S-1-5-32-544).
        const string AdministratorsPath = "LDAP://<SID=01020000000000052000000020020000>";

        /// <summary>
        /// Passing null removes the variable, which the dialog answers with Cancel.
        /// </summary>
        static void Select(string selection) => Environment.SetEnvironmentVariable("DSOP_SELECTION", selection);

        static string Translate(AdPicker picker, string rawSid)
        {
            try
            {
                return (string)typeof(AdPicker).GetMethod("TranslateDialogResultToSidString", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(picker, new object[] { rawSid });
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the inner exception with its original stack, so Assert.Throws sees
                // IdentityNotMappedException or FormatException and not TargetInvocationException.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                // Never reached; it only lets every path end in a throw.
                throw;
            }
        }

        [Fact]
        public void PickingAnAccountGivesTheFirstSelectionsAccountName()
        {
            var picker = new AdPicker(true, false);
            // Takes the private inner dialog so the test can call its ShowDialog and read
            // ReturnValues directly.
            var dialog = (ADPickerInternal)typeof(AdPicker).GetField("_adPicker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(picker);

            // Entries are split by ';' and fields by '|' in the order name, path, class and UPN,
            // as the return-format test below relies on.
            Select($"Administrators|{AdministratorsPath}|group|;alice|WinNT://WORKGROUP/PC1/alice|user|");
            Assert.Equal(DialogResult.OK, dialog.ShowDialog());
            Assert.Equal(2, dialog.ReturnValues.Length);
            // Only the first selection is translated; its SID path maps to the built-in group's
            // name.
            Assert.Equal(@"BUILTIN\Administrators", Translate(picker, dialog.ReturnValues[0].ToString()));

            Select(null);
            Assert.Equal(DialogResult.Cancel, dialog.ShowDialog());
            // After Cancel, ReturnValues is null rather than the earlier picks.
            Assert.Null(dialog.ReturnValues);
        }

        [Fact]
        public void PathsTranslateToAccountNames()
        {
            var picker = new AdPicker(false, false);

            // A WinNT path yields its last two segments joined by a backslash: WORKGROUP/PC1/alice
            // gives PC1\alice, and CORP/bob gives CORP\bob.
            Assert.Equal(@"PC1\alice", Translate(picker, "WinNT://WORKGROUP/PC1/alice"));
            Assert.Equal(@"CORP\bob", Translate(picker, "WinNT://CORP/bob"));
            // S-1-5-21-1-2-3-1001, an account that no one here knows.
            Assert.Throws<IdentityNotMappedException>(() => Translate(picker, "LDAP://<SID=010500000000000515000000010000000200000003000000E9030000>"));
            // Non-hex characters inside the SID make translation throw FormatException.
            Assert.Throws<FormatException>(() => Translate(picker, "LDAP://<SID=0102000000000005200000002002ZZ00>"));
        }

        [Fact]
        public void EachReturnFormatReadsItsOwnFieldOfTheSelection()
        {
            Select("alice|WinNT://CORP/alice|user|alice@corp.example");
            using (var dialog = new ADPickerInternal())
            {
                // One dialog is reused, so each ShowDialog must rebuild ReturnValues for the
                // current ReturnFormat instead of keeping the previous field.
                foreach (var (format, field) in new[] { (adPickerReturnFormat.Name, "alice"), (adPickerReturnFormat.Class, "user"), (adPickerReturnFormat.UPN, "alice@corp.example") })
                {
                    dialog.ReturnFormat = format;
                    Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                    Assert.Equal(new object[] { field }, dialog.ReturnValues);
                }
            }
        }

        [Fact]
        public void ResetRestoresTheDownlevelFilter()
        {
            using (var dialog = new ADPickerInternal { DownlevelFilter = adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_GLOBAL_GROUPS })
            {
                dialog.Reset();
                // Reset puts DownlevelFilter back to USERS, whatever it was set to before.
                Assert.Equal(adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_USERS, dialog.DownlevelFilter);
            }
        }
    }
}
