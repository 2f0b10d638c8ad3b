namespace HVU_EGSE {
    using System.Windows;

    public partial class App : System.Windows.Application {
    }
}
