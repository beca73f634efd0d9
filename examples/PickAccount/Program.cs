/*
 * Opens the picker with groups included and computers excluded, then prints the picked SidString
 * or a notice when nothing was picked.
 */
using System;
using OSIsoft.Setup.AdPicker;

namespace PickAccount
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var picker = new AdPicker(includeGroups: true, includeComputers: false);
            Console.WriteLine(picker.ShowDialog(null) ? picker.SidString : "Nothing was picked.");
        }
    }
}
