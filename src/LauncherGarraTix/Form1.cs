/*
 * Runs a Windows Forms game launcher for the application folder: news, update checks and game
 * start. On load it downloads a JSON news feed and shows it formatted in a read-only text box. It
 * then compares a remote version string with the one stored in a local text file. If the remote
 * version is newer, it downloads a zip, extracts it over the folder and records the new version.
 * The check runs silently at startup and with prompts from the update button. Two buttons start
 * one of two game executables and then close the launcher.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows.Forms;

namespace LauncherGarraTix
{
    public class Form1 : Form
    {
        /// <summary>
        /// Base address from which the version, news and zip URLs are built in the constructor.
        /// </summary>
        private string host = "http://www.launcher.example/update";

        private string versionUrl;
        private string newsUrl;
        private string zipUrl;

        /// <summary>
        /// Stores the installed version as plain text. It is read once at startup and rewritten
        /// after each successful install.
        /// </summary>
        private string localVersionFile = Path.Combine(Application.StartupPath, "versao.txt");
        private string gameExeDx9 = "client dx9.exe";       // nome do jogo DX9
        private string gameExeOpengl = "client opengl.exe"; // nome do jogo OpenGL

        /// <summary>
        /// In-memory copy of the installed version that CheckForUpdates compares against.
        /// DownloadAndInstallUpdate replaces it, so a later check in the same session sees the new
        /// value.
        /// </summary>
        private string currentVersion;

        private Button btnUpdate;
        private Button btnPlayDx9;
        private Button btnPlayOgl;
        private RichTextBox newsBox;
        private PictureBox bgPicture;
        private Panel buttonPanel;
        private Panel newsPanel;
        private ProgressBar progressBar;

        public Form1()
        {
            // Sets the protocol process-wide, so it applies to every WebClient request this form
            // makes afterwards.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // CONFIGURAÇÃO DA JANELA
            this.Text = "Extreme Launcher";
            this.Width = 600;
            this.Height = 500;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            // ÍCONE PERSONALIZADO
            string iconePath = Path.Combine(Application.StartupPath, "icone.ico");
            if (File.Exists(iconePath))
            {
                this.Icon = new Icon(iconePath);
            }

            // The three endpoints must be built before the Load handler runs, because
            // LoadNewsAsync and CheckForUpdates read them.
            versionUrl = host + "/versao.txt";
            newsUrl = host + "/news.json";
            zipUrl = host + "/2.zip";

            // The local version is read before any check, since CheckForUpdates only compares
            // against this cached field.
            currentVersion = GetLocalVersion();

            BuildUI();

            // Inicialização assíncrona
            this.Load += async (s, e) =>
            {
                // News loads first and the update check waits for it. Both catch their own errors,
                // so this outer catch only sees failures outside them.
                try
                {
                    await LoadNewsAsync();
                    // With silent set to true, a newer version is installed without a prompt, and
                    // check errors show no message.
                    await CheckForUpdates(true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erro ao inicializar: " + ex.Message);
                }
            };
        }

        /// <summary>
        /// A missing file yields "0.0.0", so any parseable remote version such as "1.0" counts as
        /// newer and triggers an install.
        /// </summary>
        private string GetLocalVersion()
        {
            if (File.Exists(localVersionFile))
                return File.ReadAllText(localVersionFile).Trim();
            return "0.0.0";
        }

        /// <summary>
        /// The layout is computed from ClientSize at construction, and nothing recomputes it later.
        /// The fixed dialog border and disabled maximize keep that size from changing.
        /// </summary>
        private void BuildUI()
        {
            // BACKGROUND
            bgPicture = new PictureBox();
            bgPicture.Dock = DockStyle.Fill;
            bgPicture.SizeMode = PictureBoxSizeMode.StretchImage;
            string bgPath = Path.Combine(Application.StartupPath, "fundo.png");
            if (File.Exists(bgPath))
                bgPicture.Image = Image.FromFile(bgPath);
            else
                bgPicture.BackColor = Color.Gray;
            this.Controls.Add(bgPicture);

            // BARRA DE PROGRESSO
            progressBar = new ProgressBar();
            progressBar.Height = 20;
            progressBar.Width = ClientSize.Width - 20;
            progressBar.Left = 10;
            // Anchors the bar 10 pixels above the bottom edge of the client area.
            progressBar.Top = ClientSize.Height - progressBar.Height - 10;
            progressBar.Visible = true;
            this.Controls.Add(progressBar);

            // PAINEL DE BOTÕES
            buttonPanel = new Panel();
            buttonPanel.Top = 10;
            buttonPanel.Left = 10;
            buttonPanel.Width = 220;
            buttonPanel.Height = 130;
            buttonPanel.BackColor = Color.Transparent;
            this.Controls.Add(buttonPanel);

            btnUpdate = new Button()
            {
                Text = "Verificar Atualizações",
                Height = 35,
                Width = 200,
                Top = 10,
                Left = 10
            };
            btnUpdate.Click += async (s, e) => await CheckForUpdates(false);
            buttonPanel.Controls.Add(btnUpdate);

            btnPlayDx9 = new Button()
            {
                Text = "Iniciar com DX9",
                Height = 35,
                Width = 200,
                Top = 50,
                Left = 10
            };
            btnPlayDx9.Click += (s, e) => StartGame(gameExeDx9);
            buttonPanel.Controls.Add(btnPlayDx9);

            btnPlayOgl = new Button()
            {
                Text = "Iniciar com OpenGL",
                Height = 35,
                Width = 200,
                Top = 90,
                Left = 10
            };
            btnPlayOgl.Click += (s, e) => StartGame(gameExeOpengl);
            buttonPanel.Controls.Add(btnPlayOgl);

            // PAINEL DE NOTÍCIAS
            newsPanel = new Panel();
            newsPanel.Top = buttonPanel.Bottom + 10;
            newsPanel.Left = 10;
            newsPanel.Width = ClientSize.Width - 20;
            // Fills the space between the buttons and the progress bar. The panel starts at 140 +
            // 10 = 150 and, with client height H, ends at H - 40. That leaves 10 pixels above the
            // bar, whose top is H - 30.
            newsPanel.Height = ClientSize.Height - buttonPanel.Height - progressBar.Height - 40;
            newsPanel.BackColor = Color.Transparent;
            this.Controls.Add(newsPanel);

            // NEWS BOX
            newsBox = new RichTextBox();
            newsBox.Dock = DockStyle.Fill;
            newsBox.ReadOnly = true;
            newsBox.Multiline = true;
            newsBox.BackColor = Color.FromArgb(240, 240, 240);
            newsBox.BorderStyle = BorderStyle.FixedSingle;
            newsBox.Font = new Font("Arial", 9);
            newsBox.ScrollBars = RichTextBoxScrollBars.Vertical;
            newsPanel.Controls.Add(newsBox);

            // bgPicture was added first and fills the form. Sending it back and bringing the other
            // controls forward keeps it behind them.
            bgPicture.SendToBack();
            progressBar.BringToFront();
            buttonPanel.BringToFront();
            newsPanel.BringToFront();
        }

        /// <summary>
        /// Any download or parse error replaces the box contents with an error message instead of
        /// propagating to the caller.
        /// </summary>
        private async System.Threading.Tasks.Task LoadNewsAsync()
        {
            try
            {
                // DOWNLOAD DO JSON
                string json;
                using (WebClient wc = new WebClient())
                {
                    json = await wc.DownloadStringTaskAsync(newsUrl);
                }

                // Expects an object with a "news" array. A body of "null" deserializes to null and
                // falls through to the no-news message.
                NewsData newsData = JsonConvert.DeserializeObject<NewsData>(json);

                newsBox.Clear();

                if (newsData?.news != null)
                {
                    foreach (NewsItem item in newsData.news)
                    {
                        Color col = Color.Black;
                        if (!string.IsNullOrEmpty(item.color))
                        {
                            // Looks up the color by name, for example "Red". An empty or missing
                            // color stays black.
                            try { col = Color.FromName(item.color); }
                            catch { col = Color.Black; }
                        }

                        // The caret sits at the end of the text, so this color and font apply to
                        // the title appended next.
                        newsBox.SelectionColor = col;
                        newsBox.SelectionFont = new Font(newsBox.Font,
                            item.bold ? FontStyle.Bold : FontStyle.Regular);

                        newsBox.AppendText(item.title + "\n");
                        // Underlines the title with one '═' per title character. A null title
                        // gives a zero-length underline.
                        newsBox.AppendText(new string('═', item.title?.Length ?? 0) + "\n\n");

                        // Resets to black regular text so the bullet items are not drawn with the
                        // title's style.
                        newsBox.SelectionColor = Color.Black;
                        newsBox.SelectionFont = new Font(newsBox.Font, FontStyle.Regular);

                        if (item.items != null)
                        {
                            foreach (string text in item.items)
                                newsBox.AppendText("• " + text + "\n");
                        }
                        newsBox.AppendText("\n");
                    }
                }
                else
                {
                    newsBox.Text = "Nenhuma notícia disponível.";
                }
            }
            catch (Exception ex)
            {
                newsBox.Text = "Erro ao carregar notícias: " + ex.Message;
            }
        }

        /// <summary>
        /// Used both for the startup check and for the button. silent suppresses the prompt and
        /// both status and error messages, but install messages still appear.
        /// </summary>
        private async System.Threading.Tasks.Task CheckForUpdates(bool silent)
        {
            try
            {
                // Blocks overlapping clicks while a check or install is in flight. The finally
                // block re-enables the button on every path.
                btnUpdate.Enabled = false;
                using (WebClient wc = new WebClient())
                {
                    string latestVersion = (await wc.DownloadStringTaskAsync(versionUrl)).Trim();

                    Version latestParsed, currentParsed;
                    // If both strings parse as Version, they compare numerically, so "1.10" beats
                    // "1.9". Otherwise it falls back to string comparison, where "1.10" sorts
                    // before "1.9".
                    bool isNewer = Version.TryParse(latestVersion, out latestParsed) && Version.TryParse(currentVersion, out currentParsed)
                        ? latestParsed > currentParsed
                        : latestVersion.CompareTo(currentVersion) > 0;

                    if (isNewer)
                    {
                        if (!silent)
                        {
                            if (MessageBox.Show(
                                $"Versão {latestVersion} disponível! Deseja atualizar agora?",
                                "Atualização", MessageBoxButtons.YesNo) == DialogResult.Yes)
                            {
                                await DownloadAndInstallUpdate(latestVersion);
                            }
                        }
                        else
                        {
                            await DownloadAndInstallUpdate(latestVersion);
                        }
                    }
                    else if (!silent)
                    {
                        MessageBox.Show("Seu jogo já está atualizado!");
                    }
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                    MessageBox.Show("Erro ao verificar atualizações: " + ex.Message);
            }
            finally
            {
                btnUpdate.Enabled = true;
            }
        }

        /// <summary>
        /// Downloads to update.zip, extracts over the startup folder, deletes the zip, then saves
        /// the version. Any exception hides the bar, shows the error and leaves the version file
        /// unchanged.
        /// </summary>
        private async System.Threading.Tasks.Task DownloadAndInstallUpdate(string latestVersion)
        {
            try
            {
                string zipPath = Path.Combine(Application.StartupPath, "update.zip");

                progressBar.Visible = true;
                progressBar.Value = 0;

                using (WebClient wc = new WebClient())
                {
                    // Mirrors download percentage in both the bar and the window title. The title
                    // is not restored afterwards.
                    wc.DownloadProgressChanged += (s, e) =>
                    {
                        progressBar.Value = e.ProgressPercentage;
                        this.Text = $"Baixando... {e.ProgressPercentage}%";
                    };

                    await wc.DownloadFileTaskAsync(new Uri(zipUrl), zipPath);
                }

                if (File.Exists(zipPath))
                {
                    // The trailing separator makes the prefix test exact, so a folder named
                    // "C:\Game" does not match "C:\GameX\file".
                    string rootPath = Path.GetFullPath(Application.StartupPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                    using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            // Resolves "..", for example "..\x.dll", before the prefix test. Any
                            // entry that lands outside the startup folder is skipped.
                            string destPath = Path.GetFullPath(Path.Combine(Application.StartupPath, entry.FullName));
                            if (!destPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                                continue;

                            // Creates parent folders for both file and directory entries. A
                            // directory entry such as "data/" resolves to "...\data\", whose
                            // parent is "...\data".
                            Directory.CreateDirectory(Path.GetDirectoryName(destPath));

                            // Entries with an empty Name are directory entries, so only their
                            // folder is created.
                            if (!string.IsNullOrEmpty(entry.Name))
                            {
                                // ExtractToFile without the overwrite flag throws if the file
                                // exists, so the old file is deleted first.
                                if (File.Exists(destPath))
                                    File.Delete(destPath);

                                entry.ExtractToFile(destPath);
                            }
                        }
                    }

                    File.Delete(zipPath);
                }

                // The file is written whenever this point is reached, including when no zip was
                // found on disk.
                File.WriteAllText(localVersionFile, latestVersion);
                currentVersion = latestVersion;

                progressBar.Visible = false;
                MessageBox.Show("Atualização concluída com sucesso!");
            }
            catch (Exception ex)
            {
                progressBar.Visible = false;
                MessageBox.Show("Erro ao instalar atualização: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the name against the startup folder and closes the launcher once the game
        /// process starts. If the process fails to start, the launcher stays open and shows a
        /// message.
        /// </summary>
        private void StartGame(string exe)
        {
            string exePath = Path.Combine(Application.StartupPath, exe);
            if (!File.Exists(exePath))
            {
                MessageBox.Show($"Arquivo '{exe}' não encontrado!", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // Inicia o jogo normalmente
                Process.Start(exePath);
                Application.Exit();  // Fecha o launcher logo após o jogo iniciar
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Caso ocorra erro NATIVO do Windows (ex: bloqueio do UAC)
                if (ex.NativeErrorCode == 5)
                {
                    // Código 5 = Acesso Negado — tenta elevar privilégios
                    try
                    {
                        // Shell execution with the "runas" verb asks Windows for elevation and
                        // shows the UAC prompt.
                        ProcessStartInfo psi = new ProcessStartInfo(exePath)
                        {
                            UseShellExecute = true,
                            Verb = "runas"
                        };

                        Process.Start(psi);
                        Application.Exit();
                    }
                    catch (System.ComponentModel.Win32Exception elevationEx) when (elevationEx.NativeErrorCode == 1223)
                    {
                        // Código 1223 = Cancelado pelo usuário (clicou "Não" no UAC)
                        MessageBox.Show(
                            "Execução cancelada pelo usuário (UAC negado).",
                            "Acesso Negado",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                    catch (Exception elevEx)
                    {
                        MessageBox.Show(
                            $"Não foi possível iniciar o jogo com privilégios elevados.\n\nErro: {elevEx.Message}",
                            "Erro",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }
                else
                {
                    MessageBox.Show(
                        $"Não foi possível iniciar o jogo.\n\nErro: {ex.Message}\nCódigo do erro: {ex.NativeErrorCode}",
                        "Erro",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Erro inesperado ao iniciar o jogo:\n\n{ex.Message}",
                    "Erro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Must run before any control is created, which happens inside the Form1 constructor.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }

        /// <summary>
        /// One news entry, deserialized from keys title, color, bold and items. items becomes the
        /// bullet lines under the title.
        /// </summary>
        public class NewsItem
        {
            public string title { get; set; }
            public string color { get; set; }
            public bool bold { get; set; }
            public string[] items { get; set; }
        }

        /// <summary>
        /// Root of the news JSON. A missing or null "news" array makes LoadNewsAsync show the
        /// no-news text.
        /// </summary>
        public class NewsData
        {
            public NewsItem[] news { get; set; }
        }
    }
}
