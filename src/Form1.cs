public class Form1 : System.Windows.Forms.Form
{
    public Form1()
    {
    }
}
