// Stand-in for the .NET Framework's RegAsm.exe, for the two calls the setup makes:
//   RegAsm /nologo /codebase "<dll>"     writes the COM registration of the assembly's classes;
//   RegAsm /nologo /unregister "<dll>"   removes it.
// Each public COM-visible class with a [Guid] gets HKLM SOFTWARE\Classes\CLSID\{guid} with its
// InprocServer32 values, and SOFTWARE\Classes\<ProgId>\CLSID.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RegAsm
{
	internal static class Programme
	{
		private static int Main(string[] args)
		{
			bool desenregistrer = false, codebase = false;
			string chemin = null;
			foreach (string argument in args)
			{
				if (argument.Equals("/unregister", StringComparison.OrdinalIgnoreCase))
				{
					desenregistrer = true;
				}
				else if (argument.Equals("/codebase", StringComparison.OrdinalIgnoreCase))
				{
					codebase = true;
				}
				else if (!argument.Equals("/nologo", StringComparison.OrdinalIgnoreCase))
				{
					chemin = argument;
				}
			}

			Assembly assemblage;
			try
			{
				assemblage = Assembly.LoadFrom(chemin);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("RegAsm : error RA0000 : impossible de charger « " + chemin + " » : " + ex.Message);
				return 100;
			}

			int nombre = 0;
			foreach (Type type in assemblage.GetExportedTypes())
			{
				if (!type.IsClass || type.IsAbstract || !VisibleCom(type) || !type.IsDefined(typeof(GuidAttribute), false))
				{
					continue;
				}
				string clsid = "{" + type.GUID.ToString().ToUpperInvariant() + "}";
				ProgIdAttribute attribut = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
				string progId = attribut == null ? type.FullName : attribut.Value;
				if (desenregistrer)
				{
					Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Classes\CLSID\" + clsid, false);
					Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Classes\" + progId, false);
				}
				else
				{
					using (RegistryKey serveur = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\CLSID\" + clsid + @"\InprocServer32"))
					{
						serveur.SetValue("", "mscoree.dll");
						serveur.SetValue("Class", type.FullName);
						serveur.SetValue("Assembly", assemblage.FullName);
						serveur.SetValue("RuntimeVersion", assemblage.ImageRuntimeVersion);
						if (codebase)
						{
							serveur.SetValue("CodeBase", new Uri(assemblage.Location).AbsoluteUri);
						}
					}
					using (RegistryKey cle = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\" + progId + @"\CLSID"))
					{
						cle.SetValue("", clsid);
					}
				}
				nombre++;
			}

			Console.WriteLine(nombre + (desenregistrer ? " classe(s) désenregistrée(s)" : " classe(s) enregistrée(s)") + " pour " + assemblage.GetName().Name + ".");
			return 0;
		}

		// [ComVisible] on the class wins, else the assembly's; without either a public class is visible.
		private static bool VisibleCom(Type type)
		{
			ComVisibleAttribute visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute)) ??
			                              (ComVisibleAttribute)Attribute.GetCustomAttribute(type.Assembly, typeof(ComVisibleAttribute));
			return visible == null || visible.Value;
		}
	}
}
