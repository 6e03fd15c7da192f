/*
 * Builds a SQL Server connection string from values stored under a per-user registry key chosen by
 * OdabraniProgram. A missing key or a registry error is shown to the user in a message box and
 * yields an empty string, which callers must treat as no connection.
 */
using System;
using System.Windows;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace AiObrada;

public static class DbConnection
{
    // 0 = Finans, 1 = MultiFin
    public static int OdabraniProgram { get; set; } = 0;

    public static string DobijConnString()
    {
        // Any value other than 1 selects the second key.
        string putanjaKljuca = OdabraniProgram == 1
            ? @"Software\Ixlevik\MultiFin\Server"
            : @"Software\Ixlevik\Finans\Server";

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(putanjaKljuca);
            if (key == null)
            {
                MessageBox.Show(
                    $"Registry ključ nije pronađen: {putanjaKljuca}\n\n" +
                    "Program mora prvo biti podešen (Finans ili MultiFin instaliran/konfigurisan na ovom računaru).",
                    "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
                return "";
            }

            // A missing server value falls back to localhost, and every other missing value
            // becomes empty.
            string server = key.GetValue("Lokacija")?.ToString() ?? "localhost";
            string database = key.GetValue("Baza")?.ToString() ?? "";
            string user = key.GetValue("sa")?.ToString() ?? "";
            string pass = key.GetValue("dba05")?.ToString() ?? "";

            return $"Server={server};Database={database};User Id={user};Password={pass};TrustServerCertificate=True;";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Greška čitanja registra: " + ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
            return "";
        }
    }
}
