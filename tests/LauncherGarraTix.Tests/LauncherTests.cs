/*
 * Runs the launcher form end to end, the way Main does, against a local HTTP server reached
 * through the default web proxy. Each test gets a temporary current folder with a host subfolder.
 * Hospedar optionally starts python3 update_server.py on a free port and repoints
 * WebRequest.DefaultWebProxy at it. Rodar then runs Form1's private Main on one shared STA thread,
 * answers every message box and feeds the test's actions in turn. Tests assert on the collected
 * message texts and on files beside the executable, which Dispose removes along with the temporary
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LauncherGarraTix.Tests
{
    // Cada teste roda o launcher como Main faz, numa pasta atual temporária que não é a do exe, com o
    // stand-in do servidor de atualização (stubs/update_server.py) alcançado por proxy.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Output folder: the server script runs from here, Game.exe is read from here, and Dispose
        /// makes it current again before deleting the temporary folder.
        /// </summary>
        static readonly string Saida = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Both client names are deleted by Dispose, and the update test expects each one to match
        /// Game.exe byte for byte.
        /// </summary>
        static readonly string[] Clientes = { "client dx9.exe", "client opengl.exe" };
        /// <summary>
        /// A GUID makes the folder unique per test instance, so one test's leftovers never reach
        /// another's folder.
        /// </summary>
        readonly string pasta = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Tests rewrite versao.txt or 2.zip here to change what the launcher sees.
        /// </summary>
        readonly string host;
        /// <summary>
        /// Stays null unless Hospedar runs, so Dispose kills a process only when one was started.
        /// </summary>
        Process servidor;

        // Sob Mono, o contexto de sincronização do Windows Forms fica preso ao primeiro
        // thread que roda um laço de mensagens: todas as rodadas usam este mesmo thread.
        static readonly BlockingCollection<Action> Interface = new BlockingCollection<Action>();

        /// <summary>
        /// Starts the single consumer of Interface once. The apartment state must be set before
        /// Start, and a background thread does not keep the test process alive.
        /// </summary>
        static LauncherTests()
        {
            // GetConsumingEnumerable blocks while the queue is empty, so each queued round
            // finishes before the next one begins.
            var thread = new Thread(() => { foreach (var rodada in Interface.GetConsumingEnumerable()) rodada(); })
            { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// The current folder is deliberately not the executable's folder, so a test passes only
        /// when files are found beside the executable.
        /// </summary>
        public LauncherTests()
        {
            host = Path.Combine(pasta, "host");
            Directory.CreateDirectory(host);
            Environment.CurrentDirectory = pasta;
            // Nothing listens on this just-released port. Until Hospedar replaces the proxy, every
            // web request fails, and the first test checks exactly that error path.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", PortaLivre()); // sem host, até Hospedar
        }

        public void Dispose()
        {
            // Files beside the executable live outside the temporary folder, so they are deleted
            // one by one. File.Delete does nothing for a missing file.
            servidor?.Kill();
            foreach (var arquivo in Clientes.Concat(new[] { "versao.txt", "jogo-iniciado.txt" }))
                File.Delete(AoLado(arquivo));
            Environment.CurrentDirectory = Saida;
            Directory.Delete(pasta, true);
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused loopback port. The listener is stopped at
        /// once so the number can be given to the server.
        /// </summary>
        static int PortaLivre()
        {
            var escuta = new TcpListener(IPAddress.Loopback, 0);
            escuta.Start();
            int porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
            escuta.Stop();
            return porta;
        }

        // Sobe o stand-in servindo a pasta host; ele monta 2.zip com o stand-in do cliente.
        void Hospedar(string versao, string noticias)
        {
            // Both files are written before the server starts, so its first response already
            // reflects them.
            File.WriteAllText(Path.Combine(host, "versao.txt"), versao);
            File.WriteAllText(Path.Combine(host, "news.json"), noticias);
            int porta = PortaLivre();
            // The script name resolves against Saida. The host path is quoted so a space in the
            // temp path stays inside one argument.
            servidor = Process.Start(new ProcessStartInfo("python3", $"update_server.py {porta} \"{host}\" Game.exe")
            { UseShellExecute = false, WorkingDirectory = Saida });
            // Tries to connect up to 100 times, 100 ms apart (about 10 s), until the server
            // accepts. If it never accepts, the loop simply ends.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", porta).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", porta);
        }

        // Roda Main no thread de interface. Um Timer nesse thread lê e responde as MessageBoxes
        // (sob Mono, Forms em Application.OpenForms); com as notícias carregadas e o botão de
        // atualização livre, faz a ação i quando já vieram i mensagens, e fecha o launcher quando
        // todas foram feitas e vieram 'esperadas' mensagens. Depois de 20 s, fecha com a mensagem
        // "tempo esgotado".
        static List<string> Rodar(int esperadas, DialogResult resposta, params Action<Form1>[] acoes)
        {
            var mensagens = new List<string>();
            // HashSet.Add returns false for a box seen on an earlier tick, so a box still open
            // while its click is processed is neither recorded nor clicked twice.
            var respondidas = new HashSet<Form>();
            var limite = DateTime.Now.AddSeconds(20);
            var fim = new ManualResetEventSlim();
            Interface.Add(() =>
            {
                // Counts actions already dispatched. For example, with two actions the second is
                // queued only after at least one message has arrived.
                int feitas = 0;
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    var abertas = Application.OpenForms.Cast<Form>().ToList();
                    var launcher = abertas.OfType<Form1>().FirstOrDefault();
                    foreach (var caixa in abertas.Where(f => f != launcher && respondidas.Add(f)))
                    {
                        // The box text is read from its non-public msgbox_text field by
                        // reflection.
                        mensagens.Add((string)caixa.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(caixa));
                        var botoes = caixa.Controls.OfType<Button>().ToList();
                        (botoes.FirstOrDefault(b => b.DialogResult == resposta) ?? botoes[0]).PerformClick();
                    }
                    // This also covers ticks before Main has created the launcher.
                    if (launcher == null || abertas.Count > 1)
                        return; // a caixa respondida fecha só no laço dela
                    // The checks run in priority order. A timeout closes the form whatever its
                    // state. Otherwise nothing happens until the news text is non-empty and the
                    // update button is enabled. Then the next action is dispatched. Finally, the
                    // form closes only when the message count equals esperadas exactly, so an
                    // extra message leaves it open until the timeout.
                    if (DateTime.Now > limite)
                    {
                        mensagens.Add("tempo esgotado");
                        launcher.Close();
                    }
                    else if (Noticias(launcher) == "" || !Achar<Button>(launcher, "Verificar Atualizações").Enabled)
                        return;
                    else if (feitas < acoes.Length && mensagens.Count >= feitas)
                        launcher.BeginInvoke(acoes[feitas++], launcher);
                    else if (feitas == acoes.Length && mensagens.Count == esperadas)
                        launcher.Close();
                };
                // The timer is created on this thread before Main starts its message loop, so its
                // ticks fire from inside that loop.
                timer.Start();
                // Main blocks until the launcher closes. The finally block disposes the timer and
                // sets fim even if Main throws, so the waiting test thread is always released.
                try { typeof(Form1).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
                finally { timer.Dispose(); fim.Set(); }
            });
            // Rodar returns only after the round has ended, so mensagens is no longer written to.
            fim.Wait();
            return mensagens;
        }

        /// <summary>
        /// Depth-first search. A child is returned if it is a T whose Text matches, or any T when
        /// texto is null. Otherwise the search continues inside that child. The result is null when
        /// nothing matches.
        /// </summary>
        static T Achar<T>(Control pai, string texto = null) where T : Control =>
            pai.Controls.Cast<Control>()
                .Select(c => c is T t && (texto == null || t.Text == texto) ? t : Achar<T>(c, texto))
                .FirstOrDefault(c => c != null);

        /// <summary>
        /// Resolves against the executable's folder, not the temporary current folder.
        /// </summary>
        static string AoLado(string arquivo) => Path.Combine(Application.StartupPath, arquivo);

        static string Noticias(Form1 launcher) => Achar<RichTextBox>(launcher).Text;

        static void Clicar(Form1 launcher, string botao) => Achar<Button>(launcher, botao).PerformClick();

        [Fact]
        public void Inicio_AbreAJanelaESemHostMostraOsErros()
        {
            // A 24x24 image is saved as the background and as the icon, so the size checks below
            // prove the form loaded both files.
            string titulo = null, noticias = null, fundo = AoLado("fundo.png"), icone = AoLado("icone.ico");
            bool completa = false;
            using (var imagem = new Bitmap(24, 24))
            using (var arquivo = File.Create(icone))
            {
                imagem.Save(fundo);
                Icon.FromHandle(imagem.GetHicon()).Save(arquivo);
            }
            // With no server behind the proxy, the click yields exactly one message, the update
            // error.
            var mensagens = Rodar(1, DialogResult.OK, f =>
            {
                titulo = f.Text;
                noticias = Noticias(f);
                completa = Achar<ProgressBar>(f) != null && new[] { "Verificar Atualizações", "Iniciar com DX9", "Iniciar com OpenGL" }
                    .All(b => Achar<Button>(f, b) != null) && Achar<PictureBox>(f).Image.Width == 24 && f.Icon.Width == 24;
                Clicar(f, "Verificar Atualizações");
            });
            // Dispose does not list these two files, so they are removed here.
            File.Delete(fundo);
            File.Delete(icone);
            Assert.Equal("Extreme Launcher", titulo);
            Assert.True(completa);
            Assert.StartsWith("Erro ao carregar notícias: ", noticias);
            Assert.StartsWith("Erro ao verificar atualizações: ", Assert.Single(mensagens));
        }

        [Fact]
        public void Noticias_DesenhaTitulosColoridosEItens()
        {
            // The news JSON uses single quotes and gives only the first entry a bold flag.
            Hospedar("0.0.0", "{'news':[{'title':'Temporada','color':'Red','bold':true,'items':['Mapa novo','XP']},"
                + "{'title':'Aviso','color':'Blue','items':['Sábado']}]}");
            string texto = null;
            var titulos = new List<string>();
            Rodar(0, DialogResult.OK, f =>
            {
                var box = Achar<RichTextBox>(f);
                texto = box.Text;
                foreach (var titulo in new[] { "Temporada", "Aviso" })
                {
                    // Selects each title in the text to read back its color and boldness.
                    box.Select(texto.IndexOf(titulo), titulo.Length);
                    titulos.Add(box.SelectionColor.Name + " " + box.SelectionFont.Bold);
                }
            });
            // Each title is followed by a line of ═ as long as the title (9 for Temporada, 5 for
            // Aviso), then a blank line, the bulleted items and another blank line.
            Assert.Equal("Temporada\n═════════\n\n• Mapa novo\n• XP\n\nAviso\n═════\n\n• Sábado\n\n", texto);
            Assert.Equal(new[] { "Red True", "Blue False" }, titulos);
        }

        [Fact]
        public void Noticias_SemListaAvisaQueNaoHa()
        {
            // An object with no news list produces the fallback text.
            Hospedar("0.0.0", "{}");
            string texto = null;
            Rodar(0, DialogResult.OK, f => texto = Noticias(f));
            Assert.Equal("Nenhuma notícia disponível.", texto);
        }

        [Fact]
        public void Atualizacao_AoAbrirBaixaEInstalaOsClientes()
        {
            Hospedar("1.2.0", "{}");
            string titulo = null;
            // The first action is empty, so the second one, which reads the title, waits until the
            // first message has arrived (feitas 1 needs one message).
            var mensagens = Rodar(1, DialogResult.OK, f => { /* ao abrir, atualiza sozinho */ }, f => titulo = f.Text);
            Assert.Equal("Atualização concluída com sucesso!", Assert.Single(mensagens));
            Assert.Equal("Baixando... 100%", titulo);
            Assert.Equal("1.2.0", File.ReadAllText(AoLado("versao.txt")));
            Assert.All(Clientes, exe => Assert.Equal(File.ReadAllBytes(Path.Combine(Saida, "Game.exe")),
                File.ReadAllBytes(AoLado(exe))));
            // The downloaded archive must not remain beside the executable.
            Assert.False(File.Exists(AoLado("update.zip")));
        }

        [Fact]
        public void Atualizacao_PeloBotaoDizQueEstaEmDiaOuPerguntaAntes()
        {
            // The local version equals the hosted one, so the first click reports that the game is
            // up to date.
            File.WriteAllText(AoLado("versao.txt"), "1.0.0");
            Hospedar("1.0.0", "{}");
            // Yes answers the question box. Any box without a Yes button gets its first button
            // clicked instead.
            var mensagens = Rodar(3, DialogResult.Yes,
                f => Clicar(f, "Verificar Atualizações"),
                f =>
                {
                    // This runs after the first message. It raises the hosted version so the
                    // second click offers an update.
                    File.WriteAllText(Path.Combine(host, "versao.txt"), "1.1.0");
                    Clicar(f, "Verificar Atualizações");
                });
            Assert.Equal(new[] { "Seu jogo já está atualizado!", "Versão 1.1.0 disponível! Deseja atualizar agora?",
                "Atualização concluída com sucesso!" }, mensagens);
            Assert.Equal("1.1.0", File.ReadAllText(AoLado("versao.txt")));
        }

        [Fact]
        public void Atualizacao_IgnoraEntradasForaDaPasta()
        {
            Hospedar("1.0.0", "{}");
            // GetFullPath resolves the ".." so the file one level above the executable's folder
            // can be checked and deleted.
            string zip = Path.Combine(host, "2.zip"), dentro = AoLado("dentro.txt"),
                fora = Path.GetFullPath(AoLado("../fora.txt"));
            // Replaces the archive in host with one holding an entry that climbs out of the folder
            // and one that stays inside.
            File.Delete(zip);
            using (var arquivo = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var nome in new[] { "../fora.txt", "dentro.txt" })
                    using (var escrita = new StreamWriter(arquivo.CreateEntry(nome).Open()))
                        escrita.Write(nome);
            try
            {
                Assert.Equal("Atualização concluída com sucesso!", Assert.Single(Rodar(1, DialogResult.OK)));
                Assert.True(File.Exists(dentro));
                Assert.False(File.Exists(fora));
            }
            finally
            {
                File.Delete(dentro);
                File.Delete(fora);
            }
        }

        [Fact]
        public void Jogar_IniciaOClienteEFechaOLauncher()
        {
            // Game.exe, installed as the DX9 client, records its own name when started.
            File.Copy(Path.Combine(Saida, "Game.exe"), AoLado("client dx9.exe"));
            int abertas = -1;
            var mensagens = Rodar(0, DialogResult.OK, f =>
            {
                Clicar(f, "Iniciar com DX9");
                // A count of 0, read right after the click, means the launcher had already closed.
                abertas = Application.OpenForms.Count;
            });
            Assert.Empty(mensagens);
            Assert.Equal(0, abertas);
            // The client runs as a separate process, so its output file is polled for about 10 s.
            for (int i = 0; i < 100 && !File.Exists(AoLado("jogo-iniciado.txt")); i++)
                Thread.Sleep(100);
            Assert.Equal("client dx9", File.ReadAllText(AoLado("jogo-iniciado.txt")));
        }

        [Fact]
        public void Jogar_AvisaArquivoAusenteOuInicioRecusado()
        {
            var mensagens = Rodar(2, DialogResult.OK,
                f => Clicar(f, "Iniciar com OpenGL"),
                f =>
                {
                    // The file exists but is not an executable, so the start fails instead of
                    // reporting a missing file.
                    File.WriteAllText(AoLado("client dx9.exe"), "não é um executável");
                    Clicar(f, "Iniciar com DX9");
                });
            Assert.Equal("Arquivo 'client opengl.exe' não encontrado!", mensagens[0]);
            Assert.StartsWith("Não foi possível iniciar o jogo com privilégios elevados.", mensagens[1]);
        }
    }
}
