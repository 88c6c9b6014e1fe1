using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Pointeur.Affichage;
using Pointeur.Coeur;
using Pointeur.Entrees;
using Pointeur.Natif;
using Pointeur.Stockage;

namespace Pointeur
{
    /// <summary>
    /// Le centre de l'application : il tient les réglages à jour, les fait
    /// survivre et relie tout le reste, sans en savoir plus sur ce qui se
    /// dessine.
    /// </summary>
    internal sealed class Controleur : ApplicationContext
    {
        /// <summary>
        /// Pending changes are written through this store 500 ms after the last change; see
        /// Modifier and Enregistrer.
        /// </summary>
        readonly IDepotReglages _depot;
        readonly Timer _sauvegarde = new Timer { Interval = 500 };
        readonly CrochetSouris _souris;
        readonly RaccourcisGlobaux _raccourcis = new RaccourcisGlobaux();
        string _raccourcisDeclares;
        string _dernierAvis;

        readonly Halo _halo = new Halo();
        readonly Projecteur _projecteur = new Projecteur();
        readonly Loupe _loupe = new Loupe();
        readonly AfficheurTouches _touches = new AfficheurTouches();
        readonly Ardoise _ardoise = new Ardoise();
        readonly IconeNotification _icone;
        readonly BarreOutils _barre;
        Reglages _reglages;
        readonly Dictionary<BoutonSouris, MarqueClic> _clics = new Dictionary<BoutonSouris, MarqueClic>();
        readonly Timer _gardeDevant = new Timer { Interval = 1000 };
        readonly Dictionary<string, string> _applique = new Dictionary<string, string>();
        bool _echecLoupeSignale;
        bool _raccourcisSuspendus;
        bool _reglagesGeles;
        FenetreReglages _fenetreReglages;

        public Controleur(IDepotReglages depot)
        {
            // The settings are loaded before anything is built, because Appliquer(true) below
            // configures every window from them.
            _depot = depot;
            _reglages = depot.Charger();

            _clics[BoutonSouris.Gauche] = new MarqueClic(r => r.ClicGauche);
            _clics[BoutonSouris.Droit] = new MarqueClic(r => r.ClicDroit);
            _clics[BoutonSouris.Molette] = new MarqueClic(r => r.ClicMolette);

            // La loupe ne doit pas agrandir les fenêtres du logiciel lui-même,
            // au risque qu'elle se voie elle-même.
            _loupe.NePasAgrandir(new IntPtr[] { _halo.Poignee,
                _clics[BoutonSouris.Gauche].Poignee, _clics[BoutonSouris.Droit].Poignee,
                _clics[BoutonSouris.Molette].Poignee });

            _icone = new IconeNotification(this);
            _barre = new BarreOutils(this);
            // A change on the slate refreshes the bar and raises the windows again, since drawing
            // can change what sits on top.
            _ardoise.Change += () => { _barre.Actualiser(_reglages); PasserDevant(); };

            _sauvegarde.Tick += (a, b) => Enregistrer();

            _gardeDevant.Tick += (a, b) =>
            {
                PasserDevant();
                // Un Alt+Tab peut désarmer l'écoute de la souris ; on la
                // vérifie et on la relance au besoin.
                _souris.Surveiller();
            };
            _gardeDevant.Start();

            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SurChangementEcrans;

            // Passing true forces every part to be configured at startup, because nothing has been
            // applied yet.
            Appliquer(true);

            _souris = new CrochetSouris();
            _souris.Deplacement += SurDeplacement;
            _souris.Bouton += SurBouton;
            // A refused hook only raises a notice, and the rest of the program keeps running
            // without it.
            if (!_souris.Installe)
            {
                Prevenir("Windows a refusé l'écoute de la souris : le cercle ne suivra pas la souris.");
            }
        }

        /// <summary>Où sont rangés les réglages (pour l'afficher à l'utilisateur).</summary>
        public string EmplacementReglages { get { return _depot.Emplacement; } }

        public Reglages Reglages { get { return _reglages; } }


        internal AfficheurTouches Touches { get { return _touches; } }
        internal Ardoise Ardoise { get { return _ardoise; } }
        internal BarreOutils Barre { get { return _barre; } }


        public void OuvrirReglages()
        {
            if (_fenetreReglages == null || _fenetreReglages.IsDisposed)
            {
                _fenetreReglages = new FenetreReglages(this);
            }
            _fenetreReglages.Show();
            _fenetreReglages.Activate();
        }

        internal FenetreReglages FenetreReglages { get { return _fenetreReglages; } }

        /// <summary>Allume ou éteint une des fonctions (halo, clics, projecteur…).</summary>
        public void Basculer(Fonction fonction)
        {
            // Any value other than the five named ones toggles drawing.
            Modifier(r =>
            {
                if (fonction == Fonction.Halo) r.HaloActif = !r.HaloActif;
                else if (fonction == Fonction.Clics) r.ClicsActifs = !r.ClicsActifs;
                else if (fonction == Fonction.Projecteur) r.ProjecteurActif = !r.ProjecteurActif;
                else if (fonction == Fonction.Loupe) r.LoupeActive = !r.LoupeActive;
                else if (fonction == Fonction.Touches) r.TouchesActives = !r.TouchesActives;
                else r.DessinActif = !r.DessinActif;
            });
        }

        /// <summary>
        /// Fait apparaître la barre. Si elle est déjà là sans être réduite,
        /// on la signale en la faisant clignoter ; si elle était cachée ou
        /// repliée en petite languette, elle s'affiche en entier.
        /// </summary>
        public void MontrerLaBarre()
        {
            if (_reglages.BarreVisible && !_reglages.BarreReduite)
            {
                _barre.Pulser();
            }
            else
            {
                Modifier(r => { r.BarreVisible = true; r.BarreReduite = false; });
            }
        }

        /// <summary>Change un réglage, l'applique s'il le faut et dit de le garder.</summary>
        public void Modifier(Action<Reglages> changement)
        {
            changement(_reglages);
            Appliquer();
            // Stopping then starting restarts the 500 ms countdown, so a burst of changes gives a
            // single write 500 ms after the last one. A running timer is also what marks a save as
            // pending.
            _sauvegarde.Stop();
            _sauvegarde.Start();
        }

        /// <summary>
        /// Quand on ferme sans garder les changements, il ne faut surtout pas
        /// continuer de les écrire dans le fichier.
        /// </summary>
        public void GelerLesReglages(bool geler)
        {
            _reglagesGeles = geler;
            if (geler) _sauvegarde.Stop();
        }

        void Enregistrer()
        {
            // Frozen settings are never written, even by Quitter or Dispose.
            if (_reglagesGeles)
            {
                _sauvegarde.Stop();
                return;
            }
            // A stopped timer means nothing is pending, so calls from Quitter, Recharger or
            // Dispose write only when a change is waiting.
            if (!_sauvegarde.Enabled) return;

            _sauvegarde.Stop();
            _depot.Enregistrer(_reglages);
        }

        /// <summary>
        /// Pendant qu'on saisit un raccourci, ceux de Pointeur ne doivent pas
        /// réagir : sinon appuyer dessus ouvrirait aussitôt la fonction.
        /// </summary>
        public void SuspendreRaccourcis(bool suspendre)
        {
            if (_raccourcisSuspendus == suspendre) return;

            _raccourcisSuspendus = suspendre;
            // Clearing the signature makes the next DeclarerRaccourcis register again. ToutRetirer
            // has removed the keys even though the settings have not changed.
            _raccourcisDeclares = null;
            if (suspendre) _raccourcis.ToutRetirer();
            else DeclarerRaccourcis();
        }

        public void Recharger()
        {
            // Pending changes are written first, otherwise the reload below would discard them.
            Enregistrer();

            // Les touches et le dessin sont des états d'une séance : ils ne se
            // rallument jamais tout seuls au démarrage.
            bool toujoursActives = _reglages.TouchesActives;
            bool toujoursEnTrainDessiner = _reglages.DessinActif;
            _reglages = _depot.Charger();
            _reglages.TouchesActives = toujoursActives;
            _reglages.DessinActif = toujoursEnTrainDessiner;
            // The reload can change any part, so the cache of what has been applied is cleared.
            Appliquer(true);
        }

        public void Quitter()
        {
            Enregistrer();
            ExitThread();
        }

        /// <summary>Quitter en annulant les changements faits depuis la dernière sauvegarde.</summary>
        public void QuitterSansEnregistrer()
        {
            // Freezing has to come before ExitThread, because Dispose calls Enregistrer and would
            // otherwise write the pending changes.
            GelerLesReglages(true);
            ExitThread();
        }

        /// <summary>
        /// Met les fenêtres d'affichage au diapason des réglages, mais sans
        /// toucher à ce qui n'a pas changé : refaire la forme du projecteur à
        /// chaque déplacement de curseur le ferait clignoter.
        /// </summary>
        void Appliquer(bool tout = false)
        {
            // Clearing the cache makes every AChange below return true, so every part is
            // configured again.
            if (tout) _applique.Clear();

            Dictionary<string, string> parties = PartiesDesReglages();
            System.Drawing.Point souris = Ecrans.PositionSouris();
            double echelle = Ecrans.EchelleAu(souris);

            if (AChange(parties, "projecteur")) _projecteur.Configurer(_reglages, souris, echelle);
            if (AChange(parties, "halo")) _halo.Configurer(_reglages, souris, echelle);
            if (AChange(parties, "clics"))
            {
                foreach (MarqueClic marque in _clics.Values) marque.Configurer(_reglages);
            }
            if (AChange(parties, "loupe")) _loupe.Configurer(_reglages);
            // The slate is switched on every pass, not only when its section changes.
            _ardoise.Basculer(_reglages.DessinActif, _reglages, echelle);
            if (AChange(parties, "touches"))
            {
                _touches.Configurer(_reglages);
                if (_reglages.TouchesActives && !_touches.ClavierEcoute)
                {
                    Prevenir("Windows a refusé l'écoute du clavier : les touches ne seront pas affichées.");
                }
            }

            // This runs on every pass. DeclarerRaccourcis skips the work itself when its signature
            // is unchanged.
            DeclarerRaccourcis();
            if (!AChange(parties, "commandes")) return;
            _icone.Actualiser(_reglages);
            _barre.Actualiser(_reglages);
            PasserDevant();
        }

        /// <summary>Vrai si cette partie des réglages n'est plus celle appliquée.</summary>
        bool AChange(Dictionary<string, string> parties, string nom)
        {
            string aAppliquer = parties[nom];
            string dejaAppliquee;
            // Reporting a change also records the new value as applied. A second query for the
            // same name in one pass would therefore return false, so each name is queried once.
            if (_applique.TryGetValue(nom, out dejaAppliquee) && dejaAppliquee == aAppliquer)
            {
                return false;
            }
            _applique[nom] = aAppliquer;
            return true;
        }

        /// <summary>
        /// Les réglages regroupés par sujet : halo, clics, projecteur… Ainsi,
        /// un changement dans un sujet ne réapplique pas les autres.
        /// </summary>
        Dictionary<string, string> PartiesDesReglages()
        {
            var parties = new Dictionary<string, string>();
            string partieCourante = "";
            // Lines are trimmed, so a trailing '\r' is dropped. Lines before the first [section]
            // are ignored, and a repeated header starts its section over. For example,
            // "[halo]\nTaille=40\n[clics]\nX=1" gives halo = "Taille=40|" and clics = "X=1|".
            foreach (string ligne in _reglages.EnTexte().Split('\n'))
            {
                string ligneNettoyee = ligne.Trim();
                if (ligneNettoyee.StartsWith("[") && ligneNettoyee.EndsWith("]"))
                {
                    partieCourante = ligneNettoyee.Substring(1, ligneNettoyee.Length - 2);
                    parties[partieCourante] = "";
                }
                else if (partieCourante != "")
                {
                    parties[partieCourante] += ligneNettoyee + "|";
                }
            }

            // Every name queried by AChange must exist here, or parties[nom] would throw.
            foreach (string nom in new[] { "halo", "clics", "projecteur", "loupe", "touches", "dessin", "barre" })
            {
                if (!parties.ContainsKey(nom)) parties[nom] = "";
            }

            // L'état des touches, propre à la séance, est suivi à part.
            Reglages r = _reglages;
            parties["touches"] += r.TouchesActives.ToString();

            // The tray icon and the bar show the toggles and the shortcuts, so any of them
            // changing refreshes both.
            parties["commandes"] = parties["barre"]
                + r.HaloActif + r.ClicsActifs + r.ProjecteurActif
                + r.LoupeActive + r.TouchesActives + r.DessinActif
                + r.TouchesMode + r.HaloRaccourci + r.HaloRaccourciActif
                + r.ClicsRaccourci + r.ClicsRaccourciActif
                + r.ProjecteurRaccourci + r.ProjecteurRaccourciActif
                + r.LoupeRaccourci + r.LoupeRaccourciActif
                + r.TouchesRaccourci + r.TouchesRaccourciActif
                + r.DessinRaccourci + r.DessinRaccourciActif;
            return parties;
        }

        void DeclarerRaccourcis()
        {
            if (_raccourcisSuspendus) return;

            var attendus = new[]
            {
                Tuple.Create(_reglages.HaloRaccourci, _reglages.HaloRaccourciActif, Fonction.Halo),
                Tuple.Create(_reglages.ClicsRaccourci, _reglages.ClicsRaccourciActif, Fonction.Clics),
                Tuple.Create(_reglages.ProjecteurRaccourci, _reglages.ProjecteurRaccourciActif, Fonction.Projecteur),
                Tuple.Create(_reglages.LoupeRaccourci, _reglages.LoupeRaccourciActif, Fonction.Loupe),
                Tuple.Create(_reglages.TouchesRaccourci, _reglages.TouchesRaccourciActif, Fonction.Touches),
                Tuple.Create(_reglages.DessinRaccourci, _reglages.DessinRaccourciActif, Fonction.Dessin),
            };

            string signature = "";
            foreach (var item in attendus)
            {
                // A disabled shortcut adds only "|", so editing its key does not register anything
                // again.
                signature += (item.Item2 ? item.Item1.ToString() : "") + "|";
            }
            // Drawing is part of the signature because Escape is registered only while drawing.
            signature += _reglages.DessinActif;
            if (signature == _raccourcisDeclares) return;

            _raccourcisDeclares = signature;
            _raccourcis.ToutRetirer();

            var pertes = new List<string>();
            foreach (var item in attendus)
            {
                Fonction fonction = item.Item3;
                // Each lambda captures the function of its own iteration. A key that fails to
                // register is listed, and the others are still added.
                if (item.Item2 && !_raccourcis.Ajouter(item.Item1, () => Basculer(fonction)))
                {
                    pertes.Add(item.Item1.ToString());
                }
            }

            // Échap ne sert que pendant le dessin, pour le quitter.
            if (_reglages.DessinActif)
            {
                _raccourcis.Ajouter(new Raccourci { Touche = (int)Keys.Escape },
                    () => Modifier(r => r.DessinActif = false));
            }

            if (pertes.Count > 0)
            {
                Prevenir("Raccourci déjà pris par un autre logiciel : "
                    + string.Join(", ", pertes) + ". Changez-le dans les réglages.");
            }
        }

        /// <summary>Dit une fois ce qui cloche, sans bombarder l'utilisateur.</summary>
        void Prevenir(string message)
        {
            // Only an exact repeat of the last notice is silenced. A different notice in between
            // lets it show again.
            if (message == _dernierAvis) return;
            _dernierAvis = message;
            _icone.Prevenir(message);
        }

        void SurDeplacement(System.Drawing.Point souris)
        {
            double echelle = Ecrans.EchelleAu(souris);
            _projecteur.Deplacer(souris, echelle);
            _halo.Deplacer(souris, echelle);
            foreach (MarqueClic marque in _clics.Values)
            {
                marque.Deplacer(souris);
            }
        }


        void SurBouton(BoutonSouris bouton, bool enfonce, System.Drawing.Point souris)
        {
            if (enfonce)
            {
                // bouton must be one of the three keys filled in the constructor, or the lookup
                // throws.
                _clics[bouton].Appuyer(souris, Ecrans.EchelleAu(souris));
                _touches.SignalerClic();
            }
            else
            {
                _clics[bouton].Relacher();
            }
        }

        /// <summary>
        /// Remet les cercles par-dessus les autres fenêtres. À refaire souvent,
        /// car tout logiciel qu'on met au premier plan passerait dessus sans ça.
        /// </summary>
        void PasserDevant()
        {
            // The windows are raised in this order, so the bar is raised last.
            _projecteur.PasserDevant();
            _ardoise.PasserDevant();
            _halo.PasserDevant();
            foreach (MarqueClic marque in _clics.Values)
            {
                marque.PasserDevant();
            }
            _loupe.PasserDevant();
            _touches.PasserDevant();
            _barre.PasserDevant();

            // The flag limits this notice to once per run. It bypasses Prevenir, so it does not
            // reset the last notice.
            if (_loupe.EnEchec && !_echecLoupeSignale)
            {
                _echecLoupeSignale = true;
                _icone.Prevenir("La loupe de Windows n'est pas disponible sur ce PC.");
            }
        }

        void SurChangementEcrans(object expediteur, EventArgs e)
        {
            Ecrans.Oublier();
            // The screens changed but the settings text did not, so only a forced pass
            // reconfigures the windows.
            Appliquer(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The static event holds a reference to this object and would keep calling into it
                // after it is disposed.
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= SurChangementEcrans;
                // On écrit les changements en attente avant de tout libérer :
                // sinon ils seraient perdus.
                Enregistrer();
                // The save timer is disposed only after Enregistrer, which reads whether it is
                // running.
                _sauvegarde.Dispose();
                _gardeDevant.Dispose();
                // _souris is null if construction stopped before the hook was created.
                if (_souris != null) _souris.Dispose();
                _touches.Dispose();
                _raccourcis.Dispose();
                _halo.Dispose();
                _projecteur.Dispose();
                _loupe.Dispose();
                _ardoise.Dispose();
                foreach (MarqueClic marque in _clics.Values)
                {
                    marque.Dispose();
                }
                if (_fenetreReglages != null) _fenetreReglages.Dispose();
                _barre.Dispose();
                _icone.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
