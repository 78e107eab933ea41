using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ServiceProcess;
using Lanlara.WinAPI;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
using Nevron.UI.WinForm.Controls;
using Lanlara.Xml.UI;
using Lanlara.Xml;
using Lanlara.LogRoute;

namespace Lanlara.ServiceControl
{
	using WinAPI = Lanlara.WinAPI.WinAPI;
	using Messages = Lanlara.Xml.Messages;

	/// <summary>
	///  Форма для управления сервисом(учетной записью, запуск/остановка, тип запуска).
	/// </summary>
	internal class ServiceControlForm : LocalizableDialog
	{
		private IContainer components;
		private NDecorator nDecorator1;
		private NComboBox serviceComboBox;
		private NButton startStopButton;
		private NButton restartButton;
		private NCheckBox localSystemCheckBox;
		private TextBoxWithPrompt passwordTextBox;
		private TextBoxWithPrompt loginTextBox;
		private NGroupBox nGroupBox1;
		private NGroupBox nGroupBox2;
		private NCheckBox autoStartCheckBox;
		private NTooltip nTooltip;
		private NWaitingBar waitingBar;
		private NStatusBar statusBar;
		private NStatusBarPanel infoStatusBarPanel;
		private NStatusBarPanel progressStatusBarPanel;
		private NGroupBox nGroupBox3;
		private NButton cancelButton;
		private NButton okButton;

		/// <summary>
		///  Был ли изменен пароль пользователем.
		/// </summary>
		private bool isPasswordChanged;

		/// <summary>
		///  Имя машины, на которой управляются сервисы.
		/// </summary>
		private string machineName;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ServiceControlForm));
			this.nDecorator1 = new NDecorator();
			this.nGroupBox3 = new NGroupBox();
			this.cancelButton = new NButton();
			this.okButton = new NButton();
			this.statusBar = new NStatusBar();
			this.waitingBar = new NWaitingBar();
			this.infoStatusBarPanel = new NStatusBarPanel();
			this.progressStatusBarPanel = new NStatusBarPanel();
			this.nGroupBox2 = new NGroupBox();
			this.restartButton = new NButton();
			this.startStopButton = new NButton();
			this.nGroupBox1 = new NGroupBox();
			this.autoStartCheckBox = new NCheckBox();
			this.loginTextBox = new TextBoxWithPrompt();
			this.localSystemCheckBox = new NCheckBox();
			this.passwordTextBox = new TextBoxWithPrompt();
			this.serviceComboBox = new NComboBox();
			this.nTooltip = new NTooltip();
			((ISupportInitialize)this.nDecorator1).BeginInit();
			this.nDecorator1.SuspendLayout();
			this.nGroupBox3.SuspendLayout();
			this.statusBar.SuspendLayout();
			((ISupportInitialize)this.infoStatusBarPanel).BeginInit();
			((ISupportInitialize)this.progressStatusBarPanel).BeginInit();
			this.nGroupBox2.SuspendLayout();
			this.nGroupBox1.SuspendLayout();
			this.SuspendLayout();
			//
			// nDecorator1
			//
			this.nDecorator1.Controls.Add(this.nGroupBox3);
			this.nDecorator1.Controls.Add(this.statusBar);
			this.nDecorator1.Controls.Add(this.nGroupBox2);
			this.nDecorator1.Controls.Add(this.nGroupBox1);
			this.nDecorator1.Controls.Add(this.serviceComboBox);
			this.nDecorator1.Dock = DockStyle.Fill;
			this.nDecorator1.Location = new Point(0, 0);
			this.nDecorator1.Name = "nDecorator1";
			this.nDecorator1.Size = new Size(291, 352);
			this.nDecorator1.TabIndex = 0;
			this.nDecorator1.Text = "nDecorator1";
			//
			// nGroupBox3
			//
			this.nGroupBox3.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.nGroupBox3.Controls.Add(this.cancelButton);
			this.nGroupBox3.Controls.Add(this.okButton);
			this.nGroupBox3.Location = new Point(12, 274);
			this.nGroupBox3.Name = "nGroupBox3";
			this.nGroupBox3.Size = new Size(267, 49);
			this.nGroupBox3.TabIndex = 4;
			this.nGroupBox3.TabStop = false;
			//
			// cancelButton
			//
			this.cancelButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(186, 19);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new Size(75, 23);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "%DialogCancel%";
			this.cancelButton.UseVisualStyleBackColor = false;
			this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
			//
			// okButton
			//
			this.okButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(105, 19);
			this.okButton.Name = "okButton";
			this.okButton.Size = new Size(75, 23);
			this.okButton.TabIndex = 0;
			this.okButton.Text = "%DialogOk%";
			this.okButton.UseVisualStyleBackColor = false;
			this.okButton.Click += new EventHandler(this.okButton_Click);
			//
			// statusBar
			//
			this.statusBar.Controls.Add(this.waitingBar);
			this.statusBar.Location = new Point(1, 329);
			this.statusBar.Name = "statusBar";
			this.statusBar.Panels.AddRange(new NStatusBarPanel[] { this.infoStatusBarPanel, this.progressStatusBarPanel });
			this.statusBar.ShowPanels = true;
			this.statusBar.Size = new Size(289, 22);
			this.statusBar.SizingGrip = false;
			this.statusBar.TabIndex = 3;
			//
			// waitingBar
			//
			this.waitingBar.Location = new Point(231, 1);
			this.waitingBar.Name = "waitingBar";
			this.waitingBar.Properties.DisplayText = false;
			this.waitingBar.Properties.Step = 3;
			this.waitingBar.Properties.Style = (Nevron.UI.WinForm.Controls.ProgressBarStyle)1;
			this.waitingBar.Size = new Size(56, 20);
			this.waitingBar.TabIndex = 0;
			this.waitingBar.Visible = false;
			//
			// infoStatusBarPanel
			//
			this.infoStatusBarPanel.AutoSize = StatusBarPanelAutoSize.Spring;
			this.infoStatusBarPanel.Name = "infoStatusBarPanel";
			this.infoStatusBarPanel.Width = 229;
			//
			// progressStatusBarPanel
			//
			this.progressStatusBarPanel.Control = this.waitingBar;
			this.progressStatusBarPanel.Name = "progressStatusBarPanel";
			this.progressStatusBarPanel.Width = 60;
			//
			// nGroupBox2
			//
			this.nGroupBox2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.nGroupBox2.BackColor = Color.Transparent;
			this.nGroupBox2.Controls.Add(this.restartButton);
			this.nGroupBox2.Controls.Add(this.startStopButton);
			this.nGroupBox2.Location = new Point(12, 160);
			this.nGroupBox2.Name = "nGroupBox2";
			this.nGroupBox2.Size = new Size(267, 108);
			this.nGroupBox2.TabIndex = 2;
			this.nGroupBox2.TabStop = false;
			//
			// restartButton
			//
			this.restartButton.ButtonProperties.ImageSize = new Size(32, 32);
			this.restartButton.Location = new Point(6, 64);
			this.restartButton.Name = "restartButton";
			this.restartButton.Size = new Size(255, 25);
			this.restartButton.TabIndex = 1;
			this.restartButton.Text = "%Restart_ServiceControl%";
			this.restartButton.UseVisualStyleBackColor = false;
			this.restartButton.Click += new EventHandler(this.restartButton_Click);
			this.restartButton.MouseEnter += new EventHandler(this.restartButton_MouseEnter);
			//
			// startStopButton
			//
			this.startStopButton.ButtonProperties.ImageSize = new Size(32, 32);
			this.startStopButton.Location = new Point(6, 19);
			this.startStopButton.Name = "startStopButton";
			this.startStopButton.Size = new Size(255, 25);
			this.startStopButton.TabIndex = 0;
			this.startStopButton.Text = "%Start_ServiceControl%";
			this.startStopButton.UseVisualStyleBackColor = false;
			this.startStopButton.Click += new EventHandler(this.startStopButton_Click);
			this.startStopButton.MouseEnter += new EventHandler(this.startStopButton_MouseEnter);
			//
			// nGroupBox1
			//
			this.nGroupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.nGroupBox1.BackColor = Color.Transparent;
			this.nGroupBox1.Controls.Add(this.autoStartCheckBox);
			this.nGroupBox1.Controls.Add(this.loginTextBox);
			this.nGroupBox1.Controls.Add(this.localSystemCheckBox);
			this.nGroupBox1.Controls.Add(this.passwordTextBox);
			this.nGroupBox1.Location = new Point(12, 40);
			this.nGroupBox1.Name = "nGroupBox1";
			this.nGroupBox1.Size = new Size(267, 114);
			this.nGroupBox1.TabIndex = 1;
			this.nGroupBox1.TabStop = false;
			this.nGroupBox1.Text = "%User_ServiceControl%";
			//
			// autoStartCheckBox
			//
			this.autoStartCheckBox.AutoSize = true;
			this.autoStartCheckBox.ButtonProperties.BorderOffset = 2;
			this.autoStartCheckBox.Location = new Point(6, 97);
			this.autoStartCheckBox.Name = "autoStartCheckBox";
			this.autoStartCheckBox.Size = new Size(161, 17);
			this.autoStartCheckBox.TabIndex = 3;
			this.autoStartCheckBox.Text = "%AutoStart_ServiceControl%";
			//
			// loginTextBox
			//
			this.loginTextBox.Location = new Point(6, 26);
			this.loginTextBox.Name = "loginTextBox";
			this.loginTextBox.Prompt = "";
			this.loginTextBox.Size = new Size(100, 18);
			this.loginTextBox.TabIndex = 0;
			//
			// localSystemCheckBox
			//
			this.localSystemCheckBox.AutoSize = true;
			this.localSystemCheckBox.ButtonProperties.BorderOffset = 2;
			this.localSystemCheckBox.Location = new Point(6, 74);
			this.localSystemCheckBox.Name = "localSystemCheckBox";
			this.localSystemCheckBox.Size = new Size(177, 17);
			this.localSystemCheckBox.TabIndex = 2;
			this.localSystemCheckBox.Text = "%LocalSystem_ServiceControl%";
			this.localSystemCheckBox.TransparentBackground = true;
			this.localSystemCheckBox.UseVisualStyleBackColor = false;
			this.localSystemCheckBox.CheckedChanged += new EventHandler(this.localSystemCheckBox_CheckedChanged);
			//
			// passwordTextBox
			//
			this.passwordTextBox.Location = new Point(6, 50);
			this.passwordTextBox.Name = "passwordTextBox";
			this.passwordTextBox.Prompt = "";
			this.passwordTextBox.Size = new Size(100, 18);
			this.passwordTextBox.TabIndex = 1;
			this.passwordTextBox.UseSystemPasswordChar = true;
			this.passwordTextBox.TextChanged += new EventHandler(this.passwordTextBox_TextChanged);
			//
			// serviceComboBox
			//
			this.serviceComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.serviceComboBox.ListProperties.CheckBoxes = true;
			this.serviceComboBox.Location = new Point(18, 12);
			this.serviceComboBox.Name = "serviceComboBox";
			this.serviceComboBox.Size = new Size(255, 22);
			this.serviceComboBox.TabIndex = 0;
			this.serviceComboBox.SelectedIndexChanged += new EventHandler(this.serviceComboBox_SelectedIndexChanged);
			//
			// nTooltip
			//
			this.nTooltip.Content.AutoSizeMask = (Nevron.UI.AutoSizeMask)3;
			this.nTooltip.Content.ImageAlign = ContentAlignment.TopLeft;
			this.nTooltip.Content.TextAlign = ContentAlignment.TopLeft;
			this.nTooltip.Content.TreatAsOneEntity = false;
			this.nTooltip.Heading.AutoSizeMask = (Nevron.UI.AutoSizeMask)3;
			this.nTooltip.Heading.ImageAlign = ContentAlignment.TopLeft;
			this.nTooltip.Heading.TextAlign = ContentAlignment.TopLeft;
			this.nTooltip.Heading.TreatAsOneEntity = false;
			this.nTooltip.HideDelay = 100;
			this.nTooltip.ShowDelay = 700;
			//
			// ServiceControlForm
			//
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(291, 352);
			this.Controls.Add(this.nDecorator1);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ServiceControlForm";
			this.Sizable = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "%ServiceControlForm%";
			((ISupportInitialize)this.nDecorator1).EndInit();
			this.nDecorator1.ResumeLayout(false);
			this.nGroupBox3.ResumeLayout(false);
			this.statusBar.ResumeLayout(false);
			((ISupportInitialize)this.infoStatusBarPanel).EndInit();
			((ISupportInitialize)this.progressStatusBarPanel).EndInit();
			this.nGroupBox2.ResumeLayout(false);
			this.nGroupBox1.ResumeLayout(false);
			this.nGroupBox1.PerformLayout();
			this.ResumeLayout(false);
		}

		public ServiceControlForm(string _machineName, UniposService? serviceOnly)
		{
			// With no service filter all five types are registered. With a filter only that type
			// is registered, and the list is not filled here.
			if (!serviceOnly.HasValue)
			{
				serviceTypes.Add(UniposService.DownloadServer, new List<ServiceInfo>());
				serviceTypes.Add(UniposService.ConfigManagerServer, new List<ServiceInfo>());
				serviceTypes.Add(UniposService.SAMServer, new List<ServiceInfo>());
				serviceTypes.Add(UniposService.UpdateServer, new List<ServiceInfo>());
				serviceTypes.Add(UniposService.MonitoringServer, new List<ServiceInfo>());
			}
			else
			{
				switch (serviceOnly.Value)
				{
					case UniposService.DownloadServer: serviceTypes.Add(UniposService.DownloadServer, new List<ServiceInfo>()); break;
					case UniposService.ConfigManagerServer: serviceTypes.Add(UniposService.ConfigManagerServer, new List<ServiceInfo>()); break;
					case UniposService.SAMServer: serviceTypes.Add(UniposService.SAMServer, new List<ServiceInfo>()); break;
					case UniposService.UpdateServer: serviceTypes.Add(UniposService.UpdateServer, new List<ServiceInfo>()); break;
					case UniposService.MonitoringServer: serviceTypes.Add(UniposService.MonitoringServer, new List<ServiceInfo>()); break;
				}
			}


			InitializeComponent();

			this.Localize();
			loginTextBox.Prompt = Messages.Get("Login");
			loginTextBox.Text = "";

			passwordTextBox.Prompt = Messages.Get("DialogPropertiesFTPPassword");
			passwordTextBox.Text = "";

			isPasswordChanged = false;
			machineName = _machineName;
			if (!serviceOnly.HasValue)
			{
				if (!this.FillServices())
				{
					// A failure has already been logged, or shown to the user for access denied,
					// inside FillServices. The form is still built, with an empty list.
					return;
				}
			}
		}

		private const string LocalSystemAccount = "LocalSystem";

		/// <summary>
		///  Перечень известных отчетных сервисов и их описание.
		/// </summary>
		private readonly Dictionary<UniposService, List<ServiceInfo>> serviceTypes = new Dictionary<UniposService, List<ServiceInfo>>();

		/// <summary>
		///  Короткое описание сервиса - массив дополнительных имен сервиса.
		/// </summary>
		private readonly Dictionary<string, ServiceInfo> serviceInfos = new Dictionary<string, ServiceInfo>();

		/// <summary>
		///  Информация об одном сервисе.
		/// </summary>
		private class ServiceInfo
		{
			/// <summary>
			///  Имя сервиса.
			/// </summary>
			public string ServiceName;

			/// <summary>
			///  Описательная информация о сервисе.
			/// </summary>
			public readonly string ServiceDescription;

			/// <summary>
			///  Тип сервиса.
			/// </summary>
			public readonly UniposService ServiceType;

			/// <summary>
			///  Контроллер для управления сервисом.
			/// </summary>
			public ServiceController Controller;

			/// <summary>
			///  Сохраненный логин для возврата администратору в случае нажатия кнопки 'Отмена'.
			/// </summary>
			public string SavedLogin;

			/// <summary>
			///  Сохраненное состояние чекбокса 'LocalSystem'.
			/// </summary>
			public bool SavedIsLocalSystem;

			/// <summary>
			///  Сохраненное состояние чекбокса 'Automatically start ... service'.
			/// </summary>
			public bool SavedIsAutostart;

			public ServiceInfo(UniposService type)
			{
				ServiceType = type;
				// ServiceName starts as the description and is replaced with the real service name
				// by FillServices.
				string desc;
				if (serviceTypeToDescription.TryGetValue(type, out desc))
				{
					ServiceDescription = desc;
					ServiceName = desc;
				}
			}

			public override string ToString()
			{
				return ServiceName;
			}
		}

		/// <summary>
		///  Типы отчетных сервисов.
		/// </summary>
		public enum UniposService { DownloadServer, ConfigManagerServer, SAMServer, UpdateServer, MonitoringServer };

		/// <summary>
		///  Сопоставление типа отчетного сервиса его описанию.
		/// </summary>
		private static readonly Dictionary<UniposService, string> serviceTypeToDescription = new Dictionary<UniposService, string>
		{
            { UniposService.DownloadServer, "UNIPOS Download server" },
            { UniposService.ConfigManagerServer, "UNIPOS Config Manager server" },
            { UniposService.SAMServer, "UNIPOS SamServer Service for providing access to SAM-modules installed locally to remote clients" },
            { UniposService.UpdateServer, "UNIPOS Config Manager Update server" },
            { UniposService.MonitoringServer, "UNIPOS Monitoring server" }
		};

		/// <summary>
		///  Загрузка перечня отчетных сервисов.
		///  Заполнение комбобокса.
		/// </summary>
		/// <returns>
		///  'true' on success,
		///  'false' if an error occurred while reading the services.
		/// </returns>
		public bool FillServices()
		{
			try
			{
				// An empty name or "localhost" becomes null, so the parameterless GetServices is
				// used for the local machine.
				if (string.IsNullOrEmpty(machineName) || machineName.Equals("localhost", StringComparison.OrdinalIgnoreCase))
				{
					machineName = null;
				}

				ServiceController[] services = machineName != null
					? ServiceController.GetServices(machineName)
					: ServiceController.GetServices();

				foreach (ServiceController serv in services)
				{
					string descr = this.GetServiceDescription(serv);
					if (string.IsNullOrEmpty(descr))
					{
						continue;
					}

					foreach (KeyValuePair<UniposService, List<ServiceInfo>> pair in serviceTypes)
					{
						string serverDescr;
						if (serviceTypeToDescription.TryGetValue(pair.Key, out serverDescr))
						{
							// A service is recognised by its description text, compared
							// case-insensitively against the known descriptions, not by its
							// service name. A service whose description matches nothing is not
							// listed.
							if (descr.Equals(serverDescr, StringComparison.OrdinalIgnoreCase))
							{
								ServiceInfo info = new ServiceInfo(pair.Key)
								{
									ServiceName = serv.ServiceName,
								};

								pair.Value.Add(info);
								// Add throws on a duplicate service name. The generic catch below
								// then logs it and returns false.
								serviceInfos.Add(serv.ServiceName, info);
								serviceComboBox.Items.Add(serviceInfos[serv.ServiceName]);
								serviceInfos[serv.ServiceName].Controller = serv;
							}
						}
					}
				}

				if (serviceComboBox.Items.Count > 0)
				{
					serviceComboBox.SelectedIndex = 0;
					ServiceInfo info = (ServiceInfo)serviceComboBox.SelectedItem;
					// Тестовая операция –
					// чтобы проверить был ли доступ у запущеннной программы к сервису.
					SafeHandle handle = info.Controller.ServiceHandle;
				}
			}
			catch (System.InvalidOperationException exc)
			{
				Log.Write(exc);
				// An InvalidOperationException without a Win32 inner exception is only logged, and
				// the method still returns true.
				if (exc.InnerException != null && exc.InnerException.GetType() == typeof(System.ComponentModel.Win32Exception))
				{
					MessagesGUI.DisplayError(Messages.Get("AccessDenied_ServiceControl"));
					return false;
				}
			}
			catch (Exception exc)
			{
				Log.Write(exc);
				return false;
			}

			return true;
		}

		/// <summary>
		///  Обновление состояния элементов формы управления сервисом.
		///  Включает:
		///    1. Состояние запуска/остановки сервиса.
		///    2. Состояние запуска/перезапуска сервиса.
		///    3. Состояние управления учетной записью сервиса.
		///  Устанавливается логин(запоминается), чекбоксы состояния учетной записапущен сервис под 'LocalSystem' или происходит ли запуск сервиса вручную или автоматически.
		/// </summary>
		/// <param name="info">
		///  Информация об одном сервисе.
		/// </param>
		private void UpdateServiceStatus(ServiceInfo info)
		{
			if (info != null)
			{
				try
				{
					bool started = IsServiceStarted(info);
					restartButton.Enabled = started;
					startStopButton.Text = started ? Messages.Get("Stop_ServiceControl") : Messages.Get("Start_ServiceControl");

					/* Получаем информацию о данном сервисе.
					 * 1. Запущен ли под 'LocalSystem'?
					 * 2. Какое имя учетной записи используется.
					 * 3. Тип запуска сервиса.
					 */
					IntPtr configBuffer = Marshal.AllocHGlobal(4096);
					uint bytesNeeded;
					// The config is read into a fixed 4096-byte buffer. The result is kept so that
					// a failed query is handled below.
					bool queryServiceConfigResult = WinAPI.QueryServiceConfig(info.Controller.ServiceHandle.DangerousGetHandle(), configBuffer, 4096, out bytesNeeded);
					WinAPI.QUERY_SERVICE_CONFIG qsc = new WinAPI.QUERY_SERVICE_CONFIG();
					Marshal.PtrToStructure(configBuffer, qsc);
					Marshal.FreeHGlobal(configBuffer);

					// Обновляем состояние чекбокса 'LocalSystem'.
					if (!queryServiceConfigResult || qsc.lpServiceStartName == LocalSystemAccount)
					{
						loginTextBox.Text = "";
						localSystemCheckBox.Checked = true;
						// SavedLogin is null only until the first time this service is shown, so
						// the values captured here are the ones Cancel restores. Later refreshes
						// after a start or stop never overwrite them.
						if (info.SavedLogin == null)
						{
							info.SavedLogin = "";
							info.SavedIsLocalSystem = true;
							info.SavedIsAutostart = qsc.dwStartType == (uint)WinAPI.ServiceStartMode.SERVICE_AUTO_START;
						}
					}
					else
					{
						loginTextBox.SetText(qsc.lpServiceStartName);
						localSystemCheckBox.Checked = false;
						if (info.SavedLogin == null)
						{
							info.SavedLogin = qsc.lpServiceStartName;
							info.SavedIsLocalSystem = false;
							info.SavedIsAutostart = qsc.dwStartType == (uint)WinAPI.ServiceStartMode.SERVICE_AUTO_START;
						}
					}

					passwordTextBox.Text = "";

					// Обновляем состояние чекбокса 'Automatically start ... service'.
					autoStartCheckBox.Checked = qsc.dwStartType == (uint)WinAPI.ServiceStartMode.SERVICE_AUTO_START;

					// Обновляем состояния контролов (лейблы, кнопки, чекбоксы).
					this.loginTextBox.Enabled = !started && !localSystemCheckBox.Checked;
					this.passwordTextBox.Enabled = !started && !localSystemCheckBox.Checked;
					this.autoStartCheckBox.Enabled = !started;
					this.localSystemCheckBox.Enabled = !started;
				}
				catch (Exception exc)
				{
					Log.Write(exc);
				}
			}
		}

		/// <summary>
		///  Определение состояния сервиса - запущен/нет.
		/// </summary>
		/// <param name="info">
		///  Информация об одном сервисе.
		/// </param>
		/// <returns>
		///  Запущен ли сервис?
		/// </returns>
		private bool IsServiceStarted(ServiceInfo info = null)
		{
			if (info == null)
			{
				info = (ServiceInfo)serviceComboBox.SelectedItem;
			}
			// Returns false when nothing is selected, so the MouseEnter tooltip works on an empty
			// list.
			return info != null && info.Controller.Status == ServiceControllerStatus.Running;
		}

		/// <summary>
		///  Смена учетной записи сервиса.
		/// </summary>
		/// <param name="info">
		///  Информация об одном сервисе.
		/// </param>
		/// <param name="login">
		///  Логин.
		/// </param>
		/// <param name="password">
		///  Пароль.
		/// </param>
		/// <param name="isAutoStart">
		///  Будет ли сервис запускаться автоматически при запуске системы?
		/// </param>
		/// <param name="isLocalSystem">
		///  Будет ли сервис запущен под 'LocalSystem'?
		/// </param>
		/// <returns>
		///  Успешно ли прошла операция смены акаунта.
		/// </returns>
		private bool ChangeServiceAccout(ServiceInfo info, string login, string password, bool isAutoStart, bool isLocalSystem)
		{
			bool result = false;
			try
			{
				result = WinAPI.ChangeServiceConfig(info.Controller.ServiceHandle.DangerousGetHandle(),
					WinAPI.SERVICE_NO_CHANGE, (uint)(isAutoStart ? WinAPI.ServiceStartMode.SERVICE_AUTO_START : WinAPI.ServiceStartMode.SERVICE_DEMAND_START), WinAPI.SERVICE_NO_CHANGE,
					null, null, IntPtr.Zero, null,
					isLocalSystem ? LocalSystemAccount : login, isLocalSystem ? "" : isPasswordChanged ? password : null,
					null);
				// The error code is read right after the call, before anything else can overwrite
				// it. It is logged even when the call succeeded.
				int error = Marshal.GetLastWin32Error();
				Log.Write(string.Format("ChangeServiceConfig: result={0}, LastError={1} ({2})",
				   result, error, new Win32Exception(Marshal.GetLastWin32Error()).Message), Log.LogLevel.Notice);
			}
			catch (Exception exc)
			{
				Log.Write(exc);
			}
			return result;
		}

		/// <summary>
		///  Ожидание перехода сервиса в определенное состояние. (В separate thread`e)
		/// </summary>
		/// <param name="status">
		///  Состояние, при котором требуется продолжить выполнение.
		/// </param>
		/// <param name="info">
		///  Информация об одном сервисе.
		/// </param>
		private void WaitForStatus(ServiceControllerStatus status, ServiceInfo info)
		{
			if (info != null)
			{
				serviceComboBox.Enabled = false;
				loginTextBox.Enabled = false;
				passwordTextBox.Enabled = false;
				localSystemCheckBox.Enabled = false;
				autoStartCheckBox.Enabled = false;
				startStopButton.Enabled = false;
				restartButton.Enabled = false;
				okButton.Enabled = false;
				cancelButton.Enabled = false;
				waitingBar.Visible = true;

				try
				{
					this.waitingBar.BeginWait();

					ThreadStart waitForStatus = () =>
					{
						try
						{
							// The wait gives up after 20 seconds and any timeout exception is
							// swallowed; the caller checks Controller.Status after Refresh to tell
							// success from failure.
							info.Controller.WaitForStatus(status, new TimeSpan(0, 0, 20));
						}
						catch (Exception)
						{ }
					};

					Thread workingThread = new Thread(waitForStatus); //create thread with function
					workingThread.Start();                              //start thread - for synchronization thread's action

					// The wait runs on a worker thread while this loop keeps pumping messages, so
					// the waiting bar animates. Every control that could start another operation
					// is disabled above, which keeps the loop from being re-entered.
					while (workingThread.IsAlive)
					{
						System.Windows.Forms.Application.DoEvents();
						System.Threading.Thread.Sleep(100);
					}
					workingThread.Join();

					// Refresh is needed because ServiceController caches Status, and callers read
					// it right after this.
					info.Controller.Refresh();
				}
				finally
				{
					this.waitingBar.EndWait();
					this.waitingBar.Visible = false;
				}

				serviceComboBox.Enabled = true;
				loginTextBox.Enabled = !localSystemCheckBox.Checked;
				passwordTextBox.Enabled = !localSystemCheckBox.Checked;
				localSystemCheckBox.Enabled = true;
				autoStartCheckBox.Enabled = true;
				startStopButton.Enabled = true;
				// Restart stays enabled only if the wait ended with the service running.
				restartButton.Enabled = IsServiceStarted(info);
				okButton.Enabled = true;
				cancelButton.Enabled = true;
			}
		}

		/// <summary>
		///  Печатает на панеле статусов и записывает его в лог.
		/// </summary>
		/// <param name="text">
		///  Текст.
		/// </param>
		/// <param name="color">
		///  Цвет.
		/// </param>
		private void PrintInfoMessage(string text, Color color)
		{
			infoStatusBarPanel.BackColor = color;
			infoStatusBarPanel.Text = text;
			Log.Write(text);
		}

		/// <summary>
		///  Определение имени сервиса символьной строкой.
		/// </summary>
		/// <param name="service">
		///  Сервис.
		/// </param>
		/// <returns>
		///  Имя сервиса.
		/// </returns>
		private string GetServiceDescription(ServiceController service)
		{
			try
			{
				IntPtr serviceHandle = service.ServiceHandle.DangerousGetHandle();
				WinAPI.SERVICE_DESCRIPTION lpInfo = new WinAPI.SERVICE_DESCRIPTION();
				IntPtr configBuffer = Marshal.AllocHGlobal(4096);
				uint bytesNeeded;
				if (WinAPI.QueryServiceConfig2(serviceHandle, WinAPI.SERVICE_CONFIG_DESCRIPTION, configBuffer, 4096, out bytesNeeded))
				{
					Marshal.PtrToStructure(configBuffer, lpInfo);
				}
				Marshal.FreeHGlobal(configBuffer);

				// If there is no description, or QueryServiceConfig2 fails, the service name is
				// returned. The caller then only lists it if the name equals a known description.
				return lpInfo.lpDescription ?? service.ServiceName;
			}
			catch (Exception exc)
			{
				Log.Write(exc);
			}
			return service.ServiceName;
		}

		/// <summary>
		///  Обработка события изменения выбранного сервиса в списке сервисов.
		/// </summary>
		/// <param name="sender">
		///  Объект, генерирующий событие.
		/// </param>
		/// <param name="e">
		///  EventArgs.
		/// </param>
		private void serviceComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			ServiceInfo info = (ServiceInfo)serviceComboBox.SelectedItem;
			Log.Write($"Service: {info.ServiceName}");
			UpdateServiceStatus(info);
			// UpdateServiceStatus cleared the password box, which fires TextChanged. The flag is
			// reset after that so the clearing does not count as a user edit.
			isPasswordChanged = false;
			if (IsServiceStarted(info))
			{
				PrintInfoMessage(Messages.Get("StartedService_ServiceControl"), Color.LightGreen);
			}
			else
			{
				PrintInfoMessage(Messages.Get("StoppedService_ServiceControl"), Color.IndianRed);
			}
		}

		/// <summary>
		///  Обработка события нажатия кнопки 'Start/Stop'.
		/// </summary>
		/// <param name="sender">
		///  Объект, генерирующий событие.
		/// </param>
		/// <param name="e">
		///  EventArgs.
		/// </param>
		private void startStopButton_Click(object sender, EventArgs e)
		{
            if (serviceComboBox.Items.CheckedItems.Length == 0)
            {
                if (serviceComboBox.SelectedIndex >= 0)
                {
                    ServiceInfo info = (ServiceInfo)serviceComboBox.SelectedItem;
                    startStopHelper(info);
                }
            }
            else
            {
                bool result = IsServiceStarted();
                foreach (NListBoxItem nlb in serviceComboBox.Items.CheckedItems)
                {
                    ServiceInfo info = (ServiceInfo)nlb.Tag;
                    // Only checked services whose running state matches the selected service are
                    // toggled. For example, if the selected service is running, checked services
                    // that are running are stopped and stopped ones are left alone.
                    if (IsServiceStarted(info) && result == true || !IsServiceStarted(info) && !result)
                    {
                        startStopHelper(info);
                    }
                }
                // The status is refreshed once after the batch, because startStopHelper updates
                // the controls only for the service the form shows.
                serviceComboBox_SelectedIndexChanged(null, null);
            }
		}

		private void startStopHelper(ServiceInfo info)
		{
			if (IsServiceStarted(info))
			{
				PrintInfoMessage(Messages.Get("StoppingService_ServiceControl"), Color.LightGray);
				try
				{
					info.Controller.Stop();
				}
				catch { }
				WaitForStatus(ServiceControllerStatus.Stopped, info);
				if (info.Controller.Status != ServiceControllerStatus.Stopped)
				{
					PrintInfoMessage(Messages.Get("ErrorStopService_ServiceControl"), Color.IndianRed);
				}
				else
				{
					PrintInfoMessage(Messages.Get("StoppedService_ServiceControl"), Color.IndianRed);
				}
			}
			else
			{
				PrintInfoMessage(Messages.Get("StartingService_ServiceControl"), Color.LightGray);
				// Before the start of the service the form shows, the account and start type from
				// the form are written to it; other checked services keep their own. A failure is
				// reported, but the start is still attempted.
				if (info == serviceComboBox.SelectedItem && !ChangeServiceAccout(info, loginTextBox.Text, passwordTextBox.Text, autoStartCheckBox.Checked, localSystemCheckBox.Checked))
				{
					PrintInfoMessage(Messages.Get("ErrorChangeServiceAccount_ServiceControl"), Color.IndianRed);
				}
				try
				{
					info.Controller.Start();
				}
				catch { }
				WaitForStatus(ServiceControllerStatus.Running, info);
				if (info.Controller.Status != ServiceControllerStatus.Running)
				{
					PrintInfoMessage(Messages.Get("ErrorStartService_ServiceControl"), Color.IndianRed);
				}
				else
				{
					PrintInfoMessage(Messages.Get("StartedService_ServiceControl"), Color.LightGreen);
				}
			}
			// Only the service the form shows is read back into the controls, so a later start in
			// the batch writes no other service's account to it. The password box was cleared by
			// UpdateServiceStatus, so the flag is reset here for the same reason.
			if (info == serviceComboBox.SelectedItem)
			{
				UpdateServiceStatus(info);
				isPasswordChanged = false;
			}
		}
		/// <summary>
		///  Обработка события нажатия кнопки 'Restart'.
		/// </summary>
		/// <param name="sender">
		///  Объект, генерирующий событие.
		/// </param>
		/// <param name="e">
		///  EventArgs.
		/// </param>
		private void restartButton_Click(object sender, EventArgs e)
		{
            if (serviceComboBox.Items.CheckedItems.Length == 0)
            {
                if (serviceComboBox.SelectedIndex >= 0)
                {
                    ServiceInfo info = (ServiceInfo)serviceComboBox.SelectedItem;
                    // The two separate ifs make a restart: the first click stops a running
                    // service, and the second sees it stopped and starts it. If the stop fails,
                    // the second check is false and nothing more is done. The selected service goes
                    // through startStopButton_Click; each checked item, in the loop below, is
                    // stopped and started on its own, whatever the state of the selected service.
                    if (IsServiceStarted(info))
                    {
                        startStopButton_Click(null, null);
                    }
                    if (!IsServiceStarted(info))
                    {
                        startStopButton_Click(null, null);
                    }
                }
            }
            else
            {
                foreach (NListBoxItem nlb in serviceComboBox.Items.CheckedItems)
                {
                    ServiceInfo info = (ServiceInfo)nlb.Tag;
                    if (IsServiceStarted(info))
                    {
                        startStopHelper(info);
                    }
                    if (!IsServiceStarted(info))
                    {
                        startStopHelper(info);
                    }
                }
                serviceComboBox_SelectedIndexChanged(null, null);
            }
		}
		/// <summary>
		///  Обработка события изменения состояния чекбокса '_LocalSystem_ -Service'.
		/// </summary>
		/// <param name="sender">
		///  Объект, генерирующий событие.
		/// </param>
		/// <param name="e">
		///  EventArgs.
		/// </param>
		private void localSystemCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			loginTextBox.Enabled = !localSystemCheckBox.Checked;
			passwordTextBox.Enabled = !localSystemCheckBox.Checked;
		}
		/// <summary>
		///  Обработка события 'наведения мыши' на кнопку 'Start/Stop'.
		/// </summary>
		/// <param name="sender">
		///  Объект, генерирующий событие.
		/// </param>
		/// <param name="e">
		///  EventArgs.
		/// </param>
		private void startStopButton_MouseEnter(object sender, EventArgs e)
		{
			nTooltip.Content.Text = !IsServiceStarted() ? Messages.Get("Start_ServiceControl") : Messages.Get("Stop_ServiceControl");
			nTooltip.SetTooltip(startStopButton);
		}
		/// <summary>
		///  Обработка события 'наведения мыши' на кнопку 'Restart'.
		/// </summary>
		/// <param name="sender">
		///  Объект, генерирующий событие.
		/// </param>
		/// <param name="e">
		///  EventArgs.
		/// </param>
		private void restartButton_MouseEnter(object sender, EventArgs e)
		{
			nTooltip.Content.Text = Messages.Get("Restart_ServiceControl");
			nTooltip.SetTooltip(restartButton);
		}
		/// <summary>
		///  Обработка события 'text changed' пароля.
		/// </summary>
		/// <param name="sender">
		///  Объект, генерирующий событие.
		/// </param>
		/// <param name="e">
		///  EventArgs.
		/// </param>
		private void passwordTextBox_TextChanged(object sender, EventArgs e)
		{
			isPasswordChanged = true;
		}
		/// <summary>
		///  Обработка события нажатия кнопки 'Cancel'.
		/// </summary>
		/// <param name="sender">
		///  Объект, генерирующий событие.
		/// </param>
		/// <param name="e">
		///  EventArgs.
		/// </param>
		private void cancelButton_Click(object sender, EventArgs e)
		{
			foreach (KeyValuePair<string, ServiceInfo> pair in serviceInfos)
			{
				if (pair.Value.SavedLogin != null)
				{
					// The comparison uses the current controls for every service, so any service
					// whose saved settings differ from what is now on screen is reverted, not only
					// the selected one. Services that were never shown keep SavedLogin null and
					// are skipped.
					if (pair.Value.SavedLogin != loginTextBox.Text ||
						pair.Value.SavedIsAutostart != autoStartCheckBox.Checked ||
						pair.Value.SavedIsLocalSystem != localSystemCheckBox.Checked)
					{
						// Reverts without a password: a non-local-system revert passes null
						// whatever the state of isPasswordChanged, so the stored password is kept.
						ChangeServiceAccout(pair.Value,
							pair.Value.SavedLogin, null,
							pair.Value.SavedIsAutostart, pair.Value.SavedIsLocalSystem);
					}
				}
			}
			this.Close();
		}
		/// <summary>
		///  Обработка события нажатия кнопки 'Ok'.
		/// </summary>
		/// <param name="sender">
		///  Объект, генерирующий событие.
		/// </param>
		/// <param name="e">
		///  EventArgs.
		/// </param>
		private void okButton_Click(object sender, EventArgs e)
		{
			this.Close();
		}
	}
}
