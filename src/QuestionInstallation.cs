/*
 * Modal yes/no dialog whose font and pixel sizes are multiplied by the scale of the screen under
 * the cursor, then centred on that screen's working area. The layout is computed by hand: the
 * wrapped question sets the text height, and the width is the widest of the question, the
 * check-box text and a minimum. NePlusDemander exposes the box's state after ShowDialog returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Pointeur.Natif;

namespace Pointeur
{
    /// <summary>
    /// La question posée avant de s'installer, mise aux dimensions de l'écran où se trouve la souris.
    /// </summary>
    internal sealed class QuestionInstallation : Form
    {
        private static readonly Color Violet = Color.FromArgb(90, 0, 160);
        private readonly CheckBox _nePlusDemander;
        /// <summary>
        /// Initialized before the constructor body runs, so the font and every Px call already use
        /// it.
        /// </summary>
        private readonly double _echelle = Ecrans.EchelleAu(Cursor.Position);

        public QuestionInstallation(string titre, string question)
        {
            Text = titre;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.Manual; // Sinon Windows la poserait où il l'entend, écran du plan ou pas
            TopMost = true;
            BackColor = Color.White;
            // Automatic scaling is off because every size is already multiplied by _echelle.
            AutoScaleMode = AutoScaleMode.None;
            // At scale 1.5 the font is 20.25 px and Px(20) gives 30.
            Font = new Font("Segoe UI", (float)(13.5 * _echelle), GraphicsUnit.Pixel);

            int marge = Px(20);
            var taille = TextRenderer.MeasureText(question, Font, new Size(Px(440), 0),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // Check-box width is its text plus 34 scaled pixels for the box itself.
            int enPlus = TextRenderer.MeasureText("Ne plus me demander jusqu'à la prochaine version", Font).Width + Px(34);
            // The question wraps at 440 scaled pixels; 380 scaled pixels is the narrowest the
            // dialog gets.
            int largeur = Math.Max(Math.Max(taille.Width, enPlus), Px(380));

            var texte = new Label();
            texte.Text = question;
            texte.UseMnemonic = false;
            texte.Location = new Point(marge, marge);
            texte.Size = new Size(largeur, taille.Height + Px(4));

            _nePlusDemander = new CheckBox();
            _nePlusDemander.Text = "Ne plus me demander jusqu'à la prochaine version";
            _nePlusDemander.Location = new Point(marge, texte.Bottom + Px(16));
            _nePlusDemander.Size = new Size(largeur, Px(28));

            int ligne = _nePlusDemander.Bottom + Px(16);
            var dim = new Size(Px(110), Px(36));
            var non = new Button();
            non.Text = "Non";
            non.DialogResult = DialogResult.No;
            non.Size = dim;
            // Buttons are right-aligned: No sits flush with the right edge of the text column, Yes
            // 10 scaled pixels to its left.
            non.Location = new Point(marge + largeur - dim.Width, ligne);
            non.FlatStyle = FlatStyle.Flat;

            var oui = new Button();
            oui.Text = "Oui";
            oui.DialogResult = DialogResult.Yes;
            oui.Size = dim;
            oui.Location = new Point(non.Left - Px(10) - dim.Width, ligne);
            oui.FlatStyle = FlatStyle.Flat;
            oui.BackColor = Violet;
            oui.ForeColor = Color.White;
            oui.FlatAppearance.BorderSize = 0;

            Controls.Add(texte);
            Controls.Add(_nePlusDemander);
            Controls.Add(oui);
            Controls.Add(non);
            // Enter answers Yes and Escape answers No.
            AcceptButton = oui;
            CancelButton = non;

            // Location is set after ClientSize, so Width and Height already include the border
            // when centring.
            ClientSize = new Size(largeur + 2 * marge, ligne + dim.Height + marge);
            var ecran = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(ecran.Left + (ecran.Width - Width) / 2, ecran.Top + (ecran.Height - Height) / 2);
        }

        public bool NePlusDemander => _nePlusDemander.Checked;

        private int Px(double valeur) => (int)Math.Round(valeur * _echelle);
    }
}
