/*
 * Installs, updates in place, or uninstalls the add-in from a single Windows Forms dialog. The
 * constructor picks the mode from the uninstall flag and from Programme.DossierInstalle, and sets
 * the texts and which controls can be edited. Lancer checks the target folder, waits until no
 * SLDWORKS process is running, then runs Installer or Desinstaller on a worker thread; Etat
 * carries status lines back to the UI thread. Installer writes every embedded resource plus a copy
 * of the setup executable, registers the DLL with RegAsm and writes the Windows uninstall key, and
 * Desinstaller undoes those steps. After a successful uninstall, termine and cibleFinale let
 * OnFormClosed start a delayed cmd.exe that removes what the running process cannot delete.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DXFExportSetup
{
	internal class FenetreSetup : Form
	{
		/// <summary>
		/// Not readonly because DemanderDesinstallation can switch an update session into uninstall
		/// mode.
		/// </summary>
		private bool modeDesinstallation;
		private readonly string dossierExistant; // non nul = DXF Export est déjà installé, mode mise à jour.

		private readonly Label lblTitre, lblTexte, lblEtat, lblDossier;
		private readonly TextBox txtDossier;
		private readonly Button btnParcourir, btnAction, btnFermer, btnDesinstaller;
		private readonly ProgressBar barre;

		/// <summary>
		/// Set only after a successful run, so the next click on the action button closes the form
		/// instead of starting again.
		/// </summary>
		private bool termine;
		/// <summary>
		/// The folder that OnFormClosed cleans up, recorded only when the run succeeds.
		/// </summary>
		private string cibleFinale;

		public FenetreSetup(bool desinstaller)
		{
			this.modeDesinstallation = desinstaller;
			// Read once here; its value fixes the mode, the action button text, whether the folder
			// can be edited and whether the extra uninstall button appears.
			this.dossierExistant = Programme.DossierInstalle;
			Text = "DXF Export" + (desinstaller ? " — Désinstallation" : " — Installation");
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(560, 340);
			Font = new Font("Segoe UI", 9.5f);
			BackColor = Color.White;

			try
			{
				Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
			}
			catch
			{
			}

			PictureBox picture = new PictureBox
			{
				Location = new Point(24, 24),
				Size = new Size(96, 96),
				SizeMode = PictureBoxSizeMode.Zoom
			};
			try
			{
				// Installer writes this same resource to cible\icones\groupe_128.png, which is why
				// cleanup also removes an "icones" subfolder.
				Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("icones/groupe_128.png");
				if (stream != null)
				{
					picture.Image = Image.FromStream(stream);
				}
			}
			catch
			{
			}

			lblTitre = new Label
			{
				Location = new Point(140, 24),
				Size = new Size(400, 30),
				Font = new Font("Segoe UI", 15f, FontStyle.Bold),
				ForeColor = Color.FromArgb(0, 90, 200),
				Text = "DXF Export pour SolidWorks"
			};

			lblTexte = new Label
			{
				Location = new Point(140, 60),
				Size = new Size(400, 100)
			};

			lblDossier = new Label
			{
				Location = new Point(24, 172),
				Size = new Size(512, 20),
				Text = "Dossier d'installation :"
			};
			txtDossier = new TextBox
			{
				Location = new Point(24, 194),
				Size = new Size(410, 25)
			};
			btnParcourir = new Button
			{
				Location = new Point(442, 192),
				Size = new Size(94, 28),
				Text = "Parcourir…"
			};

			// Three cases: uninstall, update of an existing install (folder locked), or fresh
			// install (folder editable, defaulting to Program Files\DXF Export).
			if (desinstaller)
			{
				lblTexte.Text = "DXF Export va être retiré de SolidWorks et de cet ordinateur.\n\n" +
				                "Si tu veux utiliser ta licence sur un autre PC, clique d'abord sur « Libérer ce poste » dans " +
				                "la fenêtre « Licence d'utilisation » de SolidWorks.";
				txtDossier.Text = DossierDesinstallation();
				txtDossier.ReadOnly = true;
				btnParcourir.Visible = false;
			}
			else if (dossierExistant != null)
			{
				// Mise à jour sur place : le dossier d'installation ne se choisit pas (il doit rester celui enregistré).
				lblTexte.Text = "DXF Export est déjà installé sur ce PC : il va être mis à jour à son emplacement actuel.\n\n" +
				                "Pour l'installer ailleurs, désinstalle-le d'abord depuis les Paramètres de Windows (Applications).";
				txtDossier.Text = dossierExistant;
				txtDossier.ReadOnly = true;
				btnParcourir.Enabled = false;
			}
			else
			{
				lblTexte.Text = "Ajoute l'onglet « DXF Export » dans SolidWorks : export DXF des développés de tôle, " +
				                "récapitulatif et fiches de pliage.\n\n" +
				                "Essai gratuit de 14 jours, puis abonnement depuis le bouton « Licence d'utilisation ».";
				txtDossier.Text = Programme.CibleParDefaut;
			}

			barre = new ProgressBar
			{
				Location = new Point(24, 236),
				Size = new Size(512, 18),
				Visible = false
			};
			lblEtat = new Label
			{
				Location = new Point(24, 260),
				Size = new Size(512, 36),
				ForeColor = Color.DimGray,
			};

			btnAction = new Button
			{
				Location = new Point(336, 296),
				Size = new Size(110, 32),
				Text = desinstaller ? "Désinstaller" : (dossierExistant != null ? "Mettre à jour" : "Installer")
			};
			btnFermer = new Button
			{
				Location = new Point(452, 296),
				Size = new Size(84, 32),
				Text = "Annuler"
			};
			// Shown only in update mode; it spans y 334 to 366, which fits only in the taller
			// client area set just below.
			btnDesinstaller = new Button
			{
				Location = new Point(336, 334),
				Size = new Size(110, 32),
				Text = "Désinstaller",
				Visible = !desinstaller && dossierExistant != null
			};

			if (!desinstaller && dossierExistant != null)
			{
				// Place pour le bouton « Désinstaller » sous la ligne action/annuler.
				ClientSize = new Size(560, 380);
			}

			Controls.AddRange(new Control[] {
				picture, lblTitre, lblTexte, lblDossier, txtDossier, btnParcourir,
				barre, lblEtat, btnAction, btnFermer, btnDesinstaller
			});
			AcceptButton = btnAction;

			btnAction.Click += Lancer;
			btnFermer.Click += delegate { Close(); };
			btnParcourir.Click += Parcourir;
			btnDesinstaller.Click += DemanderDesinstallation;
		}

		private void DemanderDesinstallation(object sender, EventArgs e)
		{
			// Button2 makes "No" the default answer.
			DialogResult reponse = MessageBox.Show(this,
				"Désinstaller DXF Export de cet ordinateur ?\n\n" +
				"Si tu veux utiliser ta licence sur un autre PC, clique d'abord sur « Libérer ce poste » dans " +
				"la fenêtre « Licence d'utilisation » de SolidWorks.",
				Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
			if (reponse != DialogResult.Yes)
			{
				return;
			}

			// The mode changes before calling Lancer, so Lancer takes the uninstall folder and
			// skips VerifierDossier; if the user then cancels at the SolidWorks prompt, the form
			// stays in uninstall mode.
			modeDesinstallation = true;
			Text = "DXF Export — Désinstallation";
			btnDesinstaller.Visible = false;
			btnAction.Text = "Désinstaller";
			lblTexte.Text = "DXF Export va être retiré de SolidWorks et de cet ordinateur.";
			Lancer(sender, e);
		}

		private void Parcourir(object sender, EventArgs e)
		{
			using (FolderBrowserDialog dialogue = new FolderBrowserDialog())
			{
				dialogue.Description = "Choisis l'emplacement de DXF Export (un dossier « DXF Export » y sera créé).";
				dialogue.ShowNewFolderButton = true;
				string courant = txtDossier.Text.Trim();
				try
				{
					// Opens the browser at the parent when the text already ends in "DXF Export".
					// For example, "C:\Program Files\DXF Export\" starts at "C:\Program Files".
					// This comparison is case-sensitive.
					string parent = System.IO.Path.GetFileName(courant.TrimEnd('\\')) == "DXF Export"
						? System.IO.Path.GetDirectoryName(courant.TrimEnd('\\'))
						: courant;
					// Only an existing folder is preselected; an invalid path throws, and the
					// exception is ignored so the dialog opens at its default.
					if (System.IO.Directory.Exists(parent))
					{
						dialogue.SelectedPath = parent;
					}
				}
				catch
				{
				}
				if (dialogue.ShowDialog(this) == DialogResult.OK)
				{
					txtDossier.Text = NormaliserDossier(dialogue.SelectedPath);
				}
			}
		}

		/// <summary>Le choix est un dossier parent : l'installation se fait dans un sous-dossier "DXF Export".</summary>
		private static string NormaliserDossier(string choisi)
		{
			// "D:" becomes "D:\" because Path.Combine("D:", "DXF Export") would give the
			// drive-relative "D:DXF Export". "E:\Outils\" gives "E:\Outils\DXF Export", and
			// "C:\Apps\dxf export" is kept as is. An empty string becomes the relative "DXF
			// Export", which VerifierDossier then rejects.
			string chemin = choisi.Trim().TrimEnd('\\');
			if (chemin.Length == 2 && chemin[1] == ':')
			{
				chemin += "\\";
			}
			if (!string.Equals(System.IO.Path.GetFileName(chemin.TrimEnd('\\')), "DXF Export", StringComparison.OrdinalIgnoreCase))
			{
				chemin = System.IO.Path.Combine(chemin, "DXF Export");
			}
			return chemin;
		}

		/// <summary>Vérifie une fois de plus le chemin retenu, même saisi à la main.</summary>
		private static string VerifierDossier(string dossier)
		{
			// Returns null when the folder is acceptable, otherwise the message to show. This
			// first check rejects empty, relative and UNC (\\server) paths before any drive is
			// examined.
			if (string.IsNullOrEmpty(dossier) || !System.IO.Path.IsPathRooted(dossier) || dossier.StartsWith(@"\\"))
			{
				return "Choisis un dossier sur un disque de ce PC (par exemple C:\\ ou D:\\).";
			}

			try
			{
				// Any exception from reading the drive is turned into the "Dossier invalide"
				// message.
				System.IO.DriveInfo disque = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(dossier));
				if (!disque.IsReady)
				{
					return "Le disque " + disque.Name + " n'est pas disponible.";
				}
				if (disque.DriveType == System.IO.DriveType.Network)
				{
					return "Les lecteurs réseau ne sont pas pris en charge : SolidWorks refuserait de charger l'add-in. Choisis un disque local.";
				}
				if (disque.DriveType == System.IO.DriveType.Removable || disque.DriveType == System.IO.DriveType.CDRom)
				{
					return "Choisis un disque fixe (pas une clé USB ni un disque amovible) : l'add-in doit rester disponible au démarrage de SolidWorks.";
				}
			}
			catch (Exception ex)
			{
				return "Dossier invalide : " + ex.Message;
			}

			return null;
		}

		/// <summary>Dossier à retirer en désinstallation depuis le menu « Ajouter/Supprimer des programmes ».</summary>
		private string DossierDesinstallation()
		{
			// When started from Programs and Features, the running exe is the copy inside the
			// install folder, so its own folder holds the DLL. Otherwise it falls back to the
			// registered folder, then to the default one.
			string dossier = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			if (System.IO.File.Exists(System.IO.Path.Combine(dossier, Programme.NomDll)))
			{
				return dossier;
			}
			return dossierExistant ?? Programme.CibleParDefaut;
		}

		private async void Lancer(object sender, EventArgs e)
		{
			// After success the button reads "Terminer" and only closes the form.
			if (termine)
			{
				Close();
				return;
			}

			// Uninstall uses DossierDesinstallation, update always uses the registered folder
			// whatever the text says, and a fresh install uses the normalised text.
			string cible = modeDesinstallation ? DossierDesinstallation() : (dossierExistant ?? NormaliserDossier(txtDossier.Text));
			if (!modeDesinstallation)
			{
				// The normalised path is written back before the check, so the user sees exactly
				// the folder that was checked.
				txtDossier.Text = cible;
				string probleme = VerifierDossier(cible);
				if (probleme != null)
				{
					MessageBox.Show(this, probleme, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			}

			// Checked again after each Retry; Cancel returns before any control is disabled, so
			// the form stays usable.
			while (Process.GetProcessesByName("SLDWORKS").Length > 0)
			{
				DialogResult reponse = MessageBox.Show(this,
				                                       "SolidWorks est ouvert. Ferme-le (en enregistrant ton travail), puis clique sur « Réessayer ».",
				                                       Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
				if (reponse != DialogResult.Retry)
				{
					return;
				}
			}

			// Locks the form so a second run or a close cannot start while the work runs.
			btnAction.Enabled = false;
			btnFermer.Enabled = false;
			btnParcourir.Enabled = false;
			btnDesinstaller.Enabled = false;
			txtDossier.ReadOnly = true;
			barre.Visible = true;
			barre.Style = ProgressBarStyle.Marquee;

			string erreur = null;
			try
			{
				if (modeDesinstallation)
				{
					// The work runs on the thread pool. An exception thrown by Installer or
					// Desinstaller surfaces at await and is caught below as a message.
					await Task.Run(delegate { Desinstaller(cible, Etat); });
				}
				else
				{
					await Task.Run(delegate { Installer(cible, Etat); });
				}
			}
			catch (Exception ex)
			{
				erreur = ex.Message;
			}

			// The marquee is stopped and the bar is shown full on both success and failure.
			barre.Style = ProgressBarStyle.Continuous;
			barre.Value = 100;
			btnFermer.Enabled = true;

			// On failure the action becomes "Réessayer". Folder editing comes back only for a
			// fresh install, since update and uninstall keep a fixed folder.
			if (erreur != null)
			{
				lblEtat.ForeColor = Color.Firebrick;
				lblEtat.Text = "Échec : " + erreur;
				btnAction.Enabled = true;
				btnAction.Text = "Réessayer";
				btnFermer.Text = "Fermer";
				btnDesinstaller.Enabled = true;
				if (!modeDesinstallation && dossierExistant == null)
				{
					txtDossier.ReadOnly = false;
					btnParcourir.Enabled = true;
				}
				return;
			}

			termine = true;
			cibleFinale = cible;
			lblEtat.ForeColor = Color.ForestGreen;
			lblEtat.Text = modeDesinstallation
				? "✔ DXF Export a été désinstallé."
				: "✔ Installation terminée. Lance SolidWorks : l'onglet « DXF Export » est disponible.";
			btnAction.Text = "Terminer";
			btnAction.Enabled = true;
			// Leaves "Terminer" as the only way out.
			btnFermer.Visible = false;
			btnDesinstaller.Visible = false;
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			base.OnFormClosed(e);
			// Cleanup runs only after a successful uninstall, and only once the form is closed.
			if (termine && modeDesinstallation && cibleFinale != null)
			{
				NettoyerApresFermeture(cibleFinale);
			}
		}

		private void Etat(string texte)
		{
			// Called from the worker thread; BeginInvoke queues the update on the UI thread
			// without blocking the worker.
			if (InvokeRequired)
			{
				BeginInvoke(new Action<string>(Etat), texte);
				return;
			}
			lblEtat.ForeColor = Color.DimGray;
			lblEtat.Text = texte;
		}

		// ---------------------------------------------------------------- Actions

		private static void Installer(string cible, Action<string> etat)
		{
			Assembly moi = Assembly.GetExecutingAssembly();

			etat("Copie des fichiers dans " + cible + "…");
			System.IO.Directory.CreateDirectory(cible);
			// Each resource name becomes a relative path, e.g. "icones/groupe_128.png" gives
			// cible\icones\groupe_128.png. File.Create overwrites existing files, which is how an
			// update replaces them in place.
			foreach (string ressource in moi.GetManifestResourceNames())
			{
				string chemin = System.IO.Path.Combine(cible, ressource.Replace('/', System.IO.Path.DirectorySeparatorChar));
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(chemin));
				using (Stream entree = moi.GetManifestResourceStream(ressource))
				using (System.IO.FileStream sortie = System.IO.File.Create(chemin))
				{
					entree.CopyTo(sortie);
				}
			}

			// L'exécutable de setup lui-même, pour permettre une désinstallation ultérieure.
			string copieSetup = System.IO.Path.Combine(cible, Programme.NomCopieSetup);
			// Skipped when the running exe already is the copy, since source and destination would
			// be the same file.
			if (!string.Equals(System.IO.Path.GetFullPath(moi.Location), System.IO.Path.GetFullPath(copieSetup), StringComparison.OrdinalIgnoreCase))
			{
				System.IO.File.Copy(moi.Location, copieSetup, true);
			}

			etat("Enregistrement dans SolidWorks…");
			string sortieRegAsm;
			// /codebase records the DLL's location in the registry, so the DLL must stay in cible.
			// A non-zero exit code aborts with RegAsm's output.
			int code = Executer(Programme.RegAsm, "/nologo /codebase \"" + System.IO.Path.Combine(cible, Programme.NomDll) + "\"", out sortieRegAsm);
			if (code != 0)
			{
				throw new Exception("l'enregistrement dans SolidWorks a échoué (RegAsm " + code + ").\n" + sortieRegAsm.Trim());
			}

			etat("Ajout dans les applications de Windows…");
			// The UninstallString runs the copied setup with /desinstaller, which Main recognises.
			// HKLM needs administrator rights, and a failure here propagates to Lancer.
			using (RegistryKey cle = Registry.LocalMachine.CreateSubKey(Programme.CleDesinstallation))
			{
				cle.SetValue("DisplayName", "DXF Export pour SolidWorks");
				cle.SetValue("DisplayVersion", Programme.Version);
				cle.SetValue("Publisher", Programme.Editeur);
				cle.SetValue("InstallLocation", cible);
				cle.SetValue("DisplayIcon", copieSetup);
				cle.SetValue("UninstallString", "\"" + copieSetup + "\" /desinstaller");
				cle.SetValue("NoModify", 1, RegistryValueKind.DWord);
				cle.SetValue("NoRepair", 1, RegistryValueKind.DWord);
				// Computed after all files are copied, so the size includes the DLL, the resources
				// and the setup copy.
				cle.SetValue("EstimatedSize", TailleKo(cible), RegistryValueKind.DWord);
				cle.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
			}
		}

		private static void Desinstaller(string cible, Action<string> etat)
		{
			string dll = System.IO.Path.Combine(cible, Programme.NomDll);

			etat("Retrait de SolidWorks…");
			string sortieRegAsm;
			// Unregistering is skipped when the DLL is already gone.
			if (System.IO.File.Exists(dll))
			{
				// Unregistering needs the DLL, so it runs before the files are deleted, and a failure
				// stops before them.
				int code = Executer(Programme.RegAsm, "/nologo /unregister \"" + dll + "\"", out sortieRegAsm);
				if (code != 0)
				{
					throw new Exception("le retrait de SolidWorks a échoué (RegAsm " + code + ").\n" + sortieRegAsm.Trim());
				}
			}

			etat("Suppression des fichiers…");
			// Only files named by the embedded resources are deleted, and each failure is ignored.
			// Files added by anyone else stay, and so does the folder holding them.
			foreach (string relatif in Programme.FichiersEmbarques())
			{
				try
				{
					string chemin = System.IO.Path.Combine(cible, relatif);
					if (System.IO.File.Exists(chemin))
					{
						System.IO.File.Delete(chemin);
					}
				}
				catch
				{
				}
			}

			// La copie de l'installeur n'est supprimée ici que si ce n'est pas l'exécutable en cours.
			try
			{
				// When the running exe is the copy, it is left for NettoyerApresFermeture.
				string copieSetup = System.IO.Path.Combine(cible, Programme.NomCopieSetup);
				string moi = System.IO.Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
				if (System.IO.File.Exists(copieSetup) && !string.Equals(System.IO.Path.GetFullPath(copieSetup), moi, StringComparison.OrdinalIgnoreCase))
				{
					System.IO.File.Delete(copieSetup);
				}
			}
			catch
			{
			}

			try
			{
				// With false, a missing key raises no exception; any other error is ignored too.
				Registry.LocalMachine.DeleteSubKeyTree(Programme.CleDesinstallation, false);
			}
			catch
			{
			}
		}

		/// <summary>Supprime le dossier une fois l'installeur fermé (il ne peut pas effacer le fichier en cours d'exécution).</summary>
		private static void NettoyerApresFermeture(string cible)
		{
			try
			{
				// Pinging localhost with -n 3 waits about two seconds so this process can exit
				// first. "&" runs each command whatever the previous result, and rmdir without /s
				// removes only empty folders, so leftover files keep the folder.
				string commande = "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + System.IO.Path.Combine(cible, Programme.NomCopieSetup) +
				                  "\" & rmdir \"" + System.IO.Path.Combine(cible, "icones") + "\" & rmdir \"" + cible + "\"";
				ProcessStartInfo info = new ProcessStartInfo("cmd.exe", commande)
				{
					CreateNoWindow = true,
					UseShellExecute = false,
					WindowStyle = ProcessWindowStyle.Hidden,
					WorkingDirectory = System.IO.Path.GetTempPath()
				};
				Process.Start(info);
			}
			catch
			{
			}
		}

		private static int Executer(string exe, string arguments, out string sortie)
		{
			// A missing RegAsm.exe is reported as the 64-bit .NET Framework 4 being absent.
			if (!System.IO.File.Exists(exe))
			{
				throw new Exception(".NET Framework 4 (64 bits) introuvable : " + exe);
			}

			ProcessStartInfo info = new ProcessStartInfo(exe, arguments)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using (Process processus = Process.Start(info))
			{
				// Stdout is read to the end before stderr, then the combined text is returned with
				// the exit code.
				string texte = processus.StandardOutput.ReadToEnd();
				string erreurs = processus.StandardError.ReadToEnd();
				processus.WaitForExit();
				sortie = texte + erreurs;
				return processus.ExitCode;
			}
		}

		private static int TailleKo(string dossier)
		{
			long octets = 0;
			try
			{
				foreach (string chemin in System.IO.Directory.GetFiles(dossier, "*", System.IO.SearchOption.AllDirectories))
				{
					octets += new System.IO.FileInfo(chemin).Length;
				}
			}
			catch
			{
			}
			// Integer division truncates, e.g. 1,536,500 bytes gives 1500 KB. If enumeration
			// fails, the partial sum so far is returned.
			return (int)(octets / 1024);
		}
	}
}
