// Tests of the jobs of ../shared/JOBS.md through FenetreSetup, the window Programme.Main opens: real
// windows (run under xvfb-run), the registry kept in a temporary MONO_REGISTRY_PATH, RegAsm and cmd.exe
// taken from the stand-ins in stubs/ the way stubs/start gives them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DXFExportSetup.Tests
{
	public class TestsSetup : IDisposable
	{
		private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
		private const string Clsid = @"SOFTWARE\Classes\CLSID\{5B0E6F2A-3C1D-4E8F-9A7B-2D4C6E8F0A1B}";
		/// <summary>
		/// A fresh random folder for each test, because xUnit builds a new instance per test; the
		/// constructor creates it and Dispose deletes it with everything inside.
		/// </summary>
		private readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// Every window opened through Ouvrir is kept here so Dispose can free it, and
		/// VerifierDesinstalle reads the first one.
		/// </summary>
		private readonly List<FenetreSetup> fenetres = new List<FenetreSetup>();

		static TestsSetup()
		{
			// Runs once per process, so all tests share one throwaway registry folder; Dispose
			// therefore removes the uninstall key itself, so the next test does not find an
			// install.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
			Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
		}

		public TestsSetup()
		{
			Directory.CreateDirectory(temp);
			// Tests that need a missing or refusing RegAsm switch to temp instead, because
			// Programme.RegAsm is resolved from the current directory.
			Environment.CurrentDirectory = Path.Combine(Stubs, "Windows");
			// Lancer's continuation after await comes back through this context to the pumped thread.
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		}

		public void Dispose()
		{
			// Windows are freed before temp is deleted.
			fenetres.ForEach(delegate(FenetreSetup fenetre) { fenetre.Dispose(); });
			// throwOnMissingSubKey is false because tests that fail, or that uninstall, leave no
			// key behind.
			Registry.LocalMachine.DeleteSubKeyTree(Programme.CleDesinstallation, false);
			Directory.Delete(temp, true);
		}

		[Fact]
		public void InstallationFraiche()
		{
			FenetreSetup fenetre = Ouvrir(false);
			Champ<TextBox>(fenetre, "txtDossier").Text = temp;
			Cliquer(fenetre, "btnAction");

			// The folder typed was temp; the expected target is temp plus "DXF Export", the suffix
			// that NormaliserDossier adds.
			string dossier = Path.Combine(temp, "DXF Export");
			Assert.Equal("Terminer", Champ<Button>(fenetre, "btnAction").Text);
			foreach (string fichier in new[] { "DXFExport.dll", "icones/groupe_128.png", "DXFExport-Setup.exe" })
			{
				Assert.True(File.Exists(Path.Combine(dossier, fichier)), fichier);
			}
			using (RegistryKey cle = Registry.LocalMachine.OpenSubKey(Programme.CleDesinstallation))
			{
				Assert.Equal(dossier, cle.GetValue("InstallLocation"));
				// The quoted exe path plus /desinstaller is the command that opens the window the
				// way Ouvrir(true) does.
				Assert.Equal("\"" + Path.Combine(dossier, "DXFExport-Setup.exe") + "\" /desinstaller", cle.GetValue("UninstallString"));
				Assert.True((int)cle.GetValue("EstimatedSize") > 0);
			}
			using (RegistryKey serveur = Registry.LocalMachine.OpenSubKey(Clsid + @"\InprocServer32"))
			{
				Assert.Equal(new Uri(Path.Combine(dossier, "DXFExport.dll")).AbsoluteUri, serveur.GetValue("CodeBase"));
			}
		}

		[Fact]
		public void MiseAJourSurPlace()
		{
			string dossier = Installer();
			// A few bytes of text stand in for an old DLL, so the length check below proves the
			// update rewrote the file.
			File.WriteAllText(Path.Combine(dossier, "DXFExport.dll"), "ancienne version");

			FenetreSetup fenetre = Ouvrir(false);
			// With an install present, the window opens as an update: the folder is fixed and
			// Uninstall is offered.
			Assert.Equal("Mettre à jour", Champ<Button>(fenetre, "btnAction").Text);
			Assert.True(Champ<Button>(fenetre, "btnDesinstaller").Visible);
			Assert.True(Champ<TextBox>(fenetre, "txtDossier").ReadOnly);
			Assert.Equal(dossier, Champ<TextBox>(fenetre, "txtDossier").Text);
			Cliquer(fenetre, "btnAction");

			// The expected size is that of the DLL embedded in the setup as the "DXFExport.dll"
			// resource.
			Assert.Equal(typeof(Programme).Assembly.GetManifestResourceStream("DXFExport.dll").Length,
			             new FileInfo(Path.Combine(dossier, "DXFExport.dll")).Length);
		}

		[Fact]
		public void DesinstallationDepuisLaFenetreDeMiseAJour()
		{
			string dossier = Installer();
			FenetreSetup fenetre = Ouvrir(false);
			// The Yes/No question is modal: a timer running in its loop answers Yes.
			System.Windows.Forms.Timer minuterie = new System.Windows.Forms.Timer { Interval = 100 };
			// A Forms timer ticks on the UI thread, so it still runs while the modal question
			// pumps messages; the first open form that is not the window is that question.
			minuterie.Tick += delegate
			{
				foreach (Form question in Application.OpenForms)
				{
					if (question != fenetre)
					{
						minuterie.Stop();
						// Setting DialogResult on a modal form closes it with that answer.
						question.DialogResult = DialogResult.Yes;
						break;
					}
				}
			};
			minuterie.Start();
			Cliquer(fenetre, "btnDesinstaller");

			VerifierDesinstalle(dossier);
		}

		[Fact]
		public void DesinstallationDepuisLesApplications()
		{
			string dossier = Installer();
			// Ouvrir(true) is the uninstall mode, and its folder comes from the existing install.
			FenetreSetup fenetre = Ouvrir(true);
			Assert.Equal(dossier, Champ<TextBox>(fenetre, "txtDossier").Text);
			Cliquer(fenetre, "btnAction");
			fenetre.Close();

			VerifierDesinstalle(dossier);
			// cmd.exe's cleanup, started when the window closes, removes the emptied icones/ folder.
			for (DateTime fin = DateTime.Now.AddSeconds(20); Directory.Exists(Path.Combine(dossier, "icones")) && DateTime.Now < fin;)
			{
				Thread.Sleep(100);
			}
			Assert.False(Directory.Exists(Path.Combine(dossier, "icones")));
		}

		[Fact]
		public void NormaliserDossierAjouteDXFExportUneSeuleFois()
		{
			Assert.Equal(Path.Combine("/opt", "DXF Export"), Appel("NormaliserDossier", "/opt"));
			// "/opt/dxf export" is left unchanged, so the suffix test ignores case; "D:" becomes
			// "D:\DXF Export" through Path.Combine.
			Assert.Equal("/opt/dxf export", Appel("NormaliserDossier", "/opt/dxf export"));
			Assert.Equal(Path.Combine("D:\\", "DXF Export"), Appel("NormaliserDossier", "D:"));
		}

		[Fact]
		public void VerifierDossierNAccepteQuUnDisqueLocal()
		{
			foreach (string dossier in new[] { "", "DXF Export", @"\\serveur\partage\DXF Export" })
			{
				// An empty string, a relative name and a UNC share are all refused, while the
				// absolute local temp folder yields null.
				Assert.StartsWith("Choisis un dossier sur un disque de ce PC", (string)Appel("VerifierDossier", dossier));
			}
			Assert.Null(Appel("VerifierDossier", temp));
		}

		[Fact]
		public void DossierInstalleExigeLaDll()
		{
			Environment.CurrentDirectory = temp;
			using (RegistryKey cle = Registry.LocalMachine.CreateSubKey(Programme.CleDesinstallation))
			{
				// InstallLocation points at temp, which has no DLL, so no install is expected to
				// be found until the DLL exists in CibleParDefaut.
				cle.SetValue("InstallLocation", temp);
			}
			Assert.Null(Programme.DossierInstalle);

			Directory.CreateDirectory(Programme.CibleParDefaut);
			File.WriteAllText(Path.Combine(Programme.CibleParDefaut, Programme.NomDll), "");
			Assert.Equal(Programme.CibleParDefaut, Programme.DossierInstalle);
		}

		[Theory]
		[InlineData(false, "Échec : .NET Framework 4 (64 bits) introuvable")]
		[InlineData(true, "Échec : l'enregistrement dans SolidWorks a échoué (RegAsm 3)")]
		public void InstallationEchoueSansCle(bool regAsmEnEchec, string message)
		{
			// From temp, Programme.RegAsm is missing, or a RegAsm that refuses.
			Environment.CurrentDirectory = temp;
			if (regAsmEnEchec)
			{
				RegAsmEnEchec();
			}
			FenetreSetup fenetre = Ouvrir(false);
			Champ<TextBox>(fenetre, "txtDossier").Text = temp;
			Cliquer(fenetre, "btnAction");

			Assert.StartsWith(message, Champ<Label>(fenetre, "lblEtat").Text);
			Assert.Equal("Réessayer", Champ<Button>(fenetre, "btnAction").Text);
			// A failed install must not write the uninstall key.
			Assert.Null(Registry.LocalMachine.OpenSubKey(Programme.CleDesinstallation));
		}

		[Fact]
		public void DesinstallationEchoueSiLeRetraitEchoue()
		{
			string dossier = Installer();
			Environment.CurrentDirectory = temp;
			RegAsmEnEchec();
			FenetreSetup fenetre = Ouvrir(true);
			Cliquer(fenetre, "btnAction");

			Assert.StartsWith("Échec : le retrait de SolidWorks a échoué (RegAsm 3)", Champ<Label>(fenetre, "lblEtat").Text);
			// A refused unregister must leave both the files and the uninstall key in place.
			Assert.True(File.Exists(Path.Combine(dossier, "DXFExport.dll")));
			Assert.NotNull(Registry.LocalMachine.OpenSubKey(Programme.CleDesinstallation));
		}

		/// <summary>From temp, Programme.RegAsm is a RegAsm that refuses.</summary>
		private void RegAsmEnEchec()
		{
			// On Unix the backslash form is one file name with literal backslashes, and the slash
			// form is a nested path; both are created so either spelling the program uses finds
			// the script.
			foreach (string chemin in new[] { @"Microsoft.NET\Framework64\v4.0.30319\RegAsm.exe", "Microsoft.NET/Framework64/v4.0.30319/RegAsm.exe" })
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(temp, chemin)));
				File.WriteAllText(Path.Combine(temp, chemin), "#!/bin/sh\nexit 3\n");
				// chmod receives a relative path, so callers must set the current directory to
				// temp first.
				Process.Start("chmod", "+x \"" + chemin + "\"").WaitForExit();
			}
		}

		private FenetreSetup Ouvrir(bool desinstaller)
		{
			FenetreSetup fenetre = new FenetreSetup(desinstaller);
			fenetres.Add(fenetre);
			// Show is not modal, so the test keeps the thread and drives the window itself.
			fenetre.Show();
			return fenetre;
		}

		private string Installer()
		{
			string dossier = Path.Combine(temp, "DXF Export");
			// Calls the install step directly with a no-op progress callback, skipping the window.
			Appel("Installer", dossier, (Action<string>)delegate { });
			// A user file that uninstall must leave in place, as VerifierDesinstalle checks.
			File.WriteAllText(Path.Combine(dossier, "notes.txt"), "à garder");
			return dossier;
		}

		private void VerifierDesinstalle(string dossier)
		{
			Assert.Equal("✔ DXF Export a été désinstallé.", Champ<Label>(fenetres[0], "lblEtat").Text);
			foreach (string fichier in new[] { "DXFExport.dll", "icones/groupe_128.png", "DXFExport-Setup.exe" })
			{
				Assert.False(File.Exists(Path.Combine(dossier, fichier)), fichier);
			}
			Assert.True(File.Exists(Path.Combine(dossier, "notes.txt")));
			Assert.Null(Registry.LocalMachine.OpenSubKey(Programme.CleDesinstallation));
			// The CLSID key being gone shows RegAsm /unregister ran.
			Assert.Null(Registry.LocalMachine.OpenSubKey(Clsid));
		}

		private static void Cliquer(FenetreSetup fenetre, string bouton)
		{
			// The click starts the work; the loop then pumps messages every 10 ms until btnAction
			// is enabled again, or for at most one minute.
			Champ<Button>(fenetre, bouton).PerformClick();
			Button action = Champ<Button>(fenetre, "btnAction");
			for (DateTime fin = DateTime.Now.AddMinutes(1); !action.Enabled && DateTime.Now < fin; Thread.Sleep(10))
			{
				Application.DoEvents();
			}
		}

		private static T Champ<T>(FenetreSetup fenetre, string nom)
		{
			// GetField returns null for an unknown name, so a wrong name ends in
			// NullReferenceException.
			return (T)typeof(FenetreSetup).GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fenetre);
		}

		private static object Appel(string nom, params object[] arguments)
		{
			try
			{
				return typeof(FenetreSetup).GetMethod(nom, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
			}
			catch (TargetInvocationException ex)
			{
				// The exception is unwrapped so that assertions see the method's own exception.
				throw ex.InnerException;
			}
		}
	}
}
