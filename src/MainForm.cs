using System;
using System.Windows.Forms;
namespace Imlo {
class MainForm : Form {
    public MainForm(AppSettings s) {}
    public void Screenshot(string path, int mode) {}
    public void StartInTray() {}
}
}
