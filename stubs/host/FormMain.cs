// Stand-in for the host application: its main window, which loads every Plugin_*.dll beside it,
// and the members that plug-ins use (IPlugin, Pub, FormMain).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using FNF.Utility;
using FNF.XmlSerializerSetting;

namespace FNF.BouyomiChanApp
{
	public interface IPlugin
	{
		string Name { get; }
		string Version { get; }
		string Caption { get; }
		ISettingFormData SettingFormData { get; }
		void Begin();
		void End();
	}

	public static class Pub
	{
		public static FormMain FormMain;
		public static bool Pause;

		public static ToolStrip ToolStrip
		{
			get { return FormMain.ToolStrip; }
		}

		public static void SkipTalkTask()
		{
			FormMain.BC.Skipped = true;
		}
	}

	public class FormMain : Form
	{
		public BouyomiChan BC = new BouyomiChan();
		public ToolStrip ToolStrip = new ToolStrip();
		public TrackBar trackBarSpeed = new TrackBar();
		public TrackBar trackBarTone = new TrackBar();
		public List<IPlugin> Plugins = new List<IPlugin>();

		private TextBox _TextBox = new TextBox();
		private ListBox _PluginList = new ListBox();

		[STAThread]
		private static void Main()
		{
			Application.Run(new FormMain());
		}

		public FormMain()
		{
			Pub.FormMain = this;
			Text = "Host";
			Width = 640;

			trackBarSpeed.Minimum = 50;
			trackBarSpeed.Maximum = 300;
			trackBarSpeed.Value = 100;
			trackBarTone.Minimum = 50;
			trackBarTone.Maximum = 200;
			trackBarTone.Value = 100;
			_TextBox.Width = 200;

			Button talk = new Button();
			talk.Text = "読み上げ";
			talk.Click += delegate { BC.AddTalkTask(_TextBox.Text); };

			Button settings = new Button();
			settings.Text = "設定";
			settings.Click += delegate { ShowSettings(); };

			Label speed = new Label();
			speed.Text = "速度";
			Label tone = new Label();
			tone.Text = "音程";

			FlowLayoutPanel panel = new FlowLayoutPanel();
			panel.Dock = DockStyle.Top;
			panel.AutoSize = true;
			panel.Controls.AddRange(new Control[] { speed, trackBarSpeed, tone, trackBarTone, _TextBox, talk, settings });

			_PluginList.Dock = DockStyle.Fill;
			Controls.Add(_PluginList);
			Controls.Add(panel);
			Controls.Add(ToolStrip);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			foreach (string file in Directory.GetFiles(folder, "Plugin_*.dll"))
			{
				foreach (Type type in Assembly.LoadFrom(file).GetTypes())
				{
					if (typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract)
					{
						IPlugin plugin = (IPlugin)Activator.CreateInstance(type);
						Plugins.Add(plugin);
						_PluginList.Items.Add(plugin.Name + "  " + plugin.Version + "  " + plugin.Caption);
						plugin.Begin();
					}
				}
			}
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			foreach (IPlugin plugin in Plugins)
			{
				plugin.End();
			}
			base.OnFormClosed(e);
		}

		// Shows each plug-in's settings: a tab for each of its ISettingPropertyGrid fields.
		private void ShowSettings()
		{
			foreach (IPlugin plugin in Plugins)
			{
				ISettingFormData data = plugin.SettingFormData;
				Form form = new Form();
				form.Text = data.Title;
				TabControl tabs = new TabControl();
				tabs.Dock = DockStyle.Fill;

				foreach (FieldInfo field in data.GetType().GetFields())
				{
					ISettingPropertyGrid grid = field.GetValue(data) as ISettingPropertyGrid;
					if (grid == null)
						continue;

					PropertyGrid propertyGrid = new PropertyGrid();
					propertyGrid.Dock = DockStyle.Fill;
					propertyGrid.SelectedObject = grid;
					if (data.ExpandAll)
						propertyGrid.ExpandAllGridItems();

					TabPage page = new TabPage(grid.GetName());
					page.Controls.Add(propertyGrid);
					tabs.TabPages.Add(page);
				}

				form.Controls.Add(tabs);
				form.ShowDialog(this);
			}
		}
	}
}
