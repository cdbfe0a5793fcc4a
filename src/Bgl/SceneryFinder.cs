using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace ValvaRio.Bgl
{
	/// <summary>
	/// Where a scenery folder was listed: an area of scenery.cfg or a component of an add-on
	/// package's add-on.xml.
	/// </summary>
	public enum PARENT
	{
		SCENERYCFG,
		ADDONXML
	}

	/// <summary>
	/// One add-on package of add-ons.cfg; Path is its folder.
	/// </summary>
	public class AddOnPackage
	{
		public string Path;
	}

	/// <summary>
	/// One scenery folder. Local is as written in its file: absolute, or relative to the
	/// simulator folder (scenery.cfg) or to packageRef's folder (add-on.xml).
	/// </summary>
	public class SceneryElement
	{
		public string Local;
		public PARENT parent;
		public AddOnPackage packageRef;
	}

	/// <summary>
	/// Finds the active scenery folders of the Prepar3D v4 installation.
	/// </summary>
	public class SceneryFinder
	{
		public string PathToSimulator;
		public List<SceneryElement> sections = new List<SceneryElement>();

		private static string simFolder = Path.Combine("Lockheed Martin", "Prepar3D v4");

		public SceneryFinder()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lockheed Martin\Prepar3D v4"))
			{
				if (key != null)
					PathToSimulator = key.GetValue("SetupPath") as string;
			}
		}

		/// <summary>
		/// The [prefix...] sections of an INI file, each a dictionary of its keys.
		/// </summary>
		private static List<Dictionary<string, string>> ReadIni(string file, string prefix)
		{
			List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
			if (!File.Exists(file))
				return result;
			Dictionary<string, string> current = null;
			foreach (string raw in File.ReadAllLines(file))
			{
				string line = raw.Trim();
				if (line.StartsWith("["))
				{
					current = null;
					if (line.StartsWith("[" + prefix, StringComparison.OrdinalIgnoreCase))
						result.Add(current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
				}
				else if (current != null && line.Contains("="))
				{
					current[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
				}
			}
			return result;
		}

		private static bool IsActive(Dictionary<string, string> section, string key)
		{
			string value;
			return section.TryGetValue(key, out value) && value.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
		}

		public void ReadSceneryCfgs()
		{
			string common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), simFolder);
			foreach (Dictionary<string, string> area in ReadIni(Path.Combine(common, "scenery.cfg"), "Area."))
			{
				if (IsActive(area, "Active") && area.ContainsKey("Local"))
					sections.Add(new SceneryElement { Local = area["Local"], parent = PARENT.SCENERYCFG });
			}
			string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), simFolder);
			foreach (string folder in new string[] { common, roaming })
			{
				foreach (Dictionary<string, string> package in ReadIni(Path.Combine(folder, "add-ons.cfg"), "Package."))
				{
					if (!IsActive(package, "ACTIVE") || !package.ContainsKey("PATH"))
						continue;
					AddOnPackage addOn = new AddOnPackage { Path = package["PATH"] };
					string addOnXml = Path.Combine(addOn.Path, "add-on.xml");
					if (!File.Exists(addOnXml))
						continue;
					XmlDocument doc = new XmlDocument();
					doc.Load(addOnXml);
					foreach (XmlNode component in doc.SelectNodes("//AddOn.Component"))
					{
						XmlNode category = component.SelectSingleNode("Category");
						XmlNode path = component.SelectSingleNode("Path");
						if (category != null && path != null && category.InnerText.Trim().Equals("Scenery", StringComparison.OrdinalIgnoreCase))
							sections.Add(new SceneryElement { Local = path.InnerText.Trim(), parent = PARENT.ADDONXML, packageRef = addOn });
					}
				}
			}
		}
	}
}
