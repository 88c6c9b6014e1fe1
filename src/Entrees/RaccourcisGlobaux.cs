using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Pointeur.Coeur;
using Pointeur.Natif;

namespace Pointeur.Entrees
{
    /// <summary>
    /// Les raccourcis de toute la session : déclarés à Windows sur une fenêtre de messages cachée,
    /// qui reçoit WM_HOTKEY.
    /// </summary>
    internal sealed class RaccourcisGlobaux : NativeWindow, IDisposable
    {
        private readonly Dictionary<int, Action> _actions = new Dictionary<int, Action>();
        private int _prochain = 1;

        public RaccourcisGlobaux()
        {
            // A window with no visible style, made only to receive WM_HOTKEY.
            CreateHandle(new CreateParams { Caption = "" });
        }

        /// <summary>Faux si Windows refuse : un autre logiciel tient déjà la combinaison.</summary>
        public bool Ajouter(Raccourci raccourci, Action action)
        {
            // An empty shortcut registers nothing but counts as success, so no conflict is
            // reported for it.
            if (raccourci.EstVide) return true;
            // The number is used up even if Windows refuses, so ids are never reused.
            int numero = _prochain++;
            // With MOD_NOREPEAT, holding the combination fires the action once.
            if (!Win.RegisterHotKey(Handle, numero, (uint)raccourci.Modificateurs | Win.MOD_NOREPEAT, (uint)raccourci.Touche))
                return false;
            // Only accepted ids are stored, so only those are unregistered later.
            _actions[numero] = action;
            return true;
        }

        public void ToutRetirer()
        {
            foreach (int numero in _actions.Keys) Win.UnregisterHotKey(Handle, numero);
            _actions.Clear();
        }

        protected override void WndProc(ref Message m)
        {
            Action action;
            // WParam carries the id given to RegisterHotKey.
            if (m.Msg == Win.WM_HOTKEY && _actions.TryGetValue(m.WParam.ToInt32(), out action))
            {
                action();
                return;
            }
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            ToutRetirer();
            // Lâchée puis détruite, comme FenetreSimple : Mono refuse DestroyHandle hors d'un contrôle.
            IntPtr fenetre = Handle;
            ReleaseHandle();
            Win.DestroyWindow(fenetre);
        }
    }
}
