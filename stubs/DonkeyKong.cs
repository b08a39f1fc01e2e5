// Stand-in for the game, a separate program that is not part of this repository: it only says so.
using System.Windows.Forms;

internal class DonkeyKong {
    private static void Main() {
        MessageBox.Show("This is a stand-in for the game, which is not part of this repository.", "Donkey Kong Arcade");
    }
}
