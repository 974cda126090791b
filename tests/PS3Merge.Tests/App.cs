// The program's App (src/App.xaml.cs) is a WPF Application, which does not load here; the merge
// task needs only its Cancel flag.
namespace PS3Merge
{
    class App
    {
        public static bool Cancel { get; set; }
    }
}
