using System.Drawing;
using LogSentinelAgent.Common;

namespace LogSentinelAgent.Installer;

/// <summary>Окно установки: параметры агента, версии и кнопка «Установить».</summary>
internal sealed class InstallerWindow : Form
{
    private readonly TextBox _organization = new() { Width = 360 };
    private readonly TextBox _baseUrl = new() { Width = 360 };
    private readonly TextBox _apiKey = new() { Width = 360, UseSystemPasswordChar = true };
    private readonly TextBox _hostGroup = new() { Width = 360 };
    private readonly TextBox _targetDir = new() { Width = 360, Text = InstallerOptions.DefaultTargetDir };
    private readonly CheckBox _localMachine = new() { Text = "DPAPI LocalMachine (ключ доступен службе от любого пользователя)", AutoSize = true };
    private readonly Label _versions = new() { AutoSize = true };
    private readonly TextBox _log = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 520, Height = 120 };
    private readonly Button _install = new() { Text = "Установить", AutoSize = true };

    public InstallerWindow()
    {
        Text = "LogSentinel Agent Setup";
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        StartPosition = FormStartPosition.CenterScreen;
        Padding = new Padding(12);

        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        void Row(string label, Control control)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(control);
        }

        Row("Организация:", _organization);
        Row("Адрес сервера:", _baseUrl);
        Row("API-ключ:", _apiKey);
        Row("Группа хостов:", _hostGroup);
        Row("Каталог установки:", _targetDir);
        Row("", _localMachine);
        Row("Версии:", _versions);
        Row("", _install);
        layout.Controls.Add(_log);
        layout.SetColumnSpan(_log, 2);
        Controls.Add(layout);

        AcceptButton = _install;
        _install.Click += (_, _) => RunInstall();
        _targetDir.Leave += (_, _) => Prefill();
        Prefill();
    }

    /// <summary>Fields from an existing install's settings, and the installed and package versions.</summary>
    private void Prefill()
    {
        var snapshot = AppsettingsLocalPreserver.Capture(_targetDir.Text.Trim());
        if (snapshot.HasUsableOrganization)
            _organization.Text = snapshot.OrganizationName!.Trim();
        if (!string.IsNullOrWhiteSpace(snapshot.HostGroup))
            _hostGroup.Text = snapshot.HostGroup!.Trim();
        var baseUrl = AppsettingsReader.ReadBaseUrl(_targetDir.Text.Trim());
        if (!string.IsNullOrWhiteSpace(baseUrl))
            _baseUrl.Text = baseUrl;
        _localMachine.Checked = string.Equals(snapshot.DataProtectionScope, "LocalMachine", StringComparison.OrdinalIgnoreCase);
        _versions.Text = $"установлена: {AgentBundleVersionProbe.TryReadFromDirectory(_targetDir.Text.Trim()) ?? "нет"}, " +
                         $"в пакете: {AgentBundleVersionProbe.TryReadFromEmbeddedBundle() ?? "неизвестна"}";
    }

    private void RunInstall()
    {
        var empty = new[] { ("Организация", _organization), ("Адрес сервера", _baseUrl), ("API-ключ", _apiKey), ("Каталог установки", _targetDir) }
            .FirstOrDefault(f => string.IsNullOrWhiteSpace(f.Item2.Text));
        if (empty.Item2 is not null)
        {
            MessageBox.Show(this, $"Заполните поле «{empty.Item1}».", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            empty.Item2.Focus();
            return;
        }

        var options = new InstallerOptions
        {
            Organization = _organization.Text.Trim(),
            BaseUrl = _baseUrl.Text.Trim(),
            ApiKey = _apiKey.Text.Trim(),
            HostGroup = _hostGroup.Text.Trim(),
            TargetDir = _targetDir.Text.Trim().TrimEnd('\\', '/'),
            LocalMachine = _localMachine.Checked,
        };
        _log.Clear();
        Cursor = Cursors.WaitCursor;
        try
        {
            new AgentInstaller(options, line => _log.AppendText(line + Environment.NewLine)).Install();
            MessageBox.Show(this, "Агент установлен и запущен.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            _log.AppendText(ex.Message + Environment.NewLine);
            MessageBox.Show(this, "Установка не выполнена: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
            Prefill();
        }
    }
}
