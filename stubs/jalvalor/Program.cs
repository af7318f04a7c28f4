// Stand-in for the game client (jalvalor.exe). The real game can't be had here; this window only
// shows what the launcher handed it: the values under the game's settings key and its arguments.
using System;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        StringBuilder text = new StringBuilder("Arguments: " + string.Join(" ", args) + Environment.NewLine);
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
        using (RegistryKey key = root.OpenSubKey(@"Software\JALVALOR\Season2_5\Config"))
        {
            if (key != null)
                foreach (string name in key.GetValueNames())
                    text.Append(name).Append(" = ").Append(key.GetValue(name)).Append(Environment.NewLine);
        }
        Form window = new Form();
        window.Text = "JALVALOR";
        window.ClientSize = new System.Drawing.Size(360, 300);
        TextBox values = new TextBox();
        values.Multiline = true;
        values.ReadOnly = true;
        values.Dock = DockStyle.Fill;
        values.Text = text.ToString();
        window.Controls.Add(values);
        Application.Run(window);
    }
}
