// Stand-in for the host application's settings types: a plug-in's settings are kept as XML in a
// file of its own, and its settings screen is a set of property grids.
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace FNF.XmlSerializerSetting
{
	public interface ISettingFormData
	{
		string Title { get; }
		bool ExpandAll { get; }
		SettingsBase Setting { get; }
	}

	public interface ISettingPropertyGrid
	{
		string GetName();
	}

	public abstract class SettingsBase
	{
		public abstract void ReadSettings();

		public abstract void WriteSettings();

		// A missing file keeps the defaults.
		public void Load(string file)
		{
			if (File.Exists(file))
			{
				object loaded;
				using (FileStream stream = File.OpenRead(file))
				{
					loaded = new XmlSerializer(GetType()).Deserialize(stream);
				}
				foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
				{
					field.SetValue(this, field.GetValue(loaded));
				}
			}
			ReadSettings();
		}

		public void Save(string file)
		{
			WriteSettings();
			using (FileStream stream = File.Create(file))
			{
				new XmlSerializer(GetType()).Serialize(stream, this);
			}
		}
	}
}
