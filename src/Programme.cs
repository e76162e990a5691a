using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace DXFExportSetup
{
	// Installeur minimal "tout-en-un" : l'exécutable contient le DXFExport.dll en ressource.
	// Il le copie dans un sous-dossier choisi par l'utilisateur ("DXF Export" par défaut),
	// l'enregistre auprès de SolidWorks par COM (RegAsm, exécuté dans un processus 64 bits),
	// et crée une entrée standard dans "Programmes et fonctionnalités" pour pouvoir
	// le désinstaller proprement plus tard.
	internal static class Programme
	{
		public const string NomProduit = "DXF Export";
		public const string Version = "1.0.0";
		public const string Editeur = "DXF Export";
		/// <summary>
		/// DossierDesinstallation reads InstallLocation from this key and Installer writes it, so
		/// both must use this same path under HKLM.
		/// </summary>
		public const string CleDesinstallation = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DXFExport";
		public const string NomCopieSetup = "DXFExport-Setup.exe";
		public const string NomDll = "DXFExport.dll";

		public static string CibleParDefaut
		{
			get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DXF Export"); }
		}

		/// <summary>Dossier dans lequel DXF Export est déjà installé d'après la clé de désinstallation, le cas échéant.</summary>
		public static string DossierInstalle
		{
			get
			{
				// Any registry error is swallowed, so an unreadable key falls back to checking the
				// default folder.
				try
				{
					using (Microsoft.Win32.RegistryKey cle = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CleDesinstallation))
					{
						string chemin = cle == null ? null : cle.GetValue("InstallLocation") as string;
						// A registered location only counts if the DLL is still in it. If neither
						// that folder nor the default one holds the DLL, the result is null,
						// meaning nothing is installed.
						if (!string.IsNullOrEmpty(chemin) && System.IO.File.Exists(System.IO.Path.Combine(chemin, NomDll)))
						{
							return chemin;
						}
					}
				}
				catch
				{
				}

				return System.IO.File.Exists(System.IO.Path.Combine(CibleParDefaut, NomDll)) ? CibleParDefaut : null;
			}
		}

		/// <summary>RegAsm 64 bits : l'add-in est du 64 bits (PlatformTarget x64).</summary>
		public static string RegAsm
		{
			// The Framework64 copy of RegAsm writes the COM registration to the 64-bit registry
			// view. The 32-bit copy would write to the 32-bit view.
			get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Microsoft.NET\Framework64\v4.0.30319\RegAsm.exe"); }
		}

		/// <summary>Chemins relatifs des fichiers embarqués (séparateurs système), pour la désinstallation.</summary>
		public static List<string> FichiersEmbarques()
		{
			List<string> liste = new List<string>();
			foreach (string ressource in Assembly.GetExecutingAssembly().GetManifestResourceNames())
			{
				// Resource logical names use '/'. For example, "icones/groupe_128.png" becomes
				// "icones\groupe_128.png", the same relative path that Installer writes to.
				liste.Add(ressource.Replace('/', System.IO.Path.DirectorySeparatorChar));
			}
			return liste;
		}

		[STAThread]
		private static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			bool desinstaller = false;
			foreach (string argument in args)
			{
				// Both switches are matched case-insensitively, and the uninstall entry passes
				// /desinstaller. Any other argument is ignored.
				if (argument.Equals("/desinstaller", StringComparison.OrdinalIgnoreCase) ||
				    argument.Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
				{
					desinstaller = true;
				}
			}

			Application.Run(new FenetreSetup(desinstaller));
		}
	}
}
