// Stand-in do cliente do jogo ("client dx9.exe" / "client opengl.exe"):
// o jogo real não está disponível aqui. Ao ser iniciado, grava em
// "jogo-iniciado.txt", ao lado do exe, qual cliente é (pelo nome do
// próprio arquivo) e termina.
using System.IO;
using System.Reflection;

static class Program
{
    static void Main()
    {
        string exe = Assembly.GetEntryAssembly().Location;
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(exe), "jogo-iniciado.txt"),
            Path.GetFileNameWithoutExtension(exe));
    }
}
