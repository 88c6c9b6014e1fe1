/*
 * Holds every effect setting as public fields whose initializers are the defaults, and converts
 * them to and from INI text. DepuisTexte parses the text with FichierIni and reads each key from
 * its section, falling back to a freshly built instance's value when a key is absent or rejected.
 * EnTexte writes the same sections and keys back, with French comment lines. RemettreParDefaut
 * resets one settings page from a fresh instance, and Copier gives a copy with its own
 * custom-color array, so a caller can edit it without touching the original.
 */
using System;
using System.Drawing;
using System.Text;

namespace Pointeur.Coeur
{
    /// <summary>
    /// Tous les réglages des effets, lus et écrits sous la forme d'un texte INI commenté,
    /// avec des tailles exprimées à 100 % d'affichage.
    /// </summary>
    public sealed class Reglages
    {
        public static Reglages DepuisTexte(string texte)
        {
            // Parses the whole text once; every read below queries this parsed result by section
            // and key.
            FichierIni f = FichierIni.Lire(texte);
            // A fresh instance used only as the source of default values, so the fallbacks always
            // match the field initializers further down.
            Reglages d = new Reglages();
            Reglages r = new Reglages();

            r.HaloActif = f.Booleen("halo", "actif", d.HaloActif);
            r.HaloCouleur = f.Couleur("halo", "couleur", d.HaloCouleur);
            // The last two arguments give the accepted range for the integer, here 10 to 400
            // pixels at 100 % display scale.
            r.HaloTaille = f.Entier("halo", "taille", d.HaloTaille, 10, 400);
            r.HaloEpaisseur = f.Entier("halo", "epaisseur", d.HaloEpaisseur, 1, 200);
            // Versions précédentes : le halo se choisissait par un style « disque » à côté de
            // l'épaisseur. Maintenant l'épaisseur va jusqu'au disque, et un ancien fichier marqué
            // « disque » le redevient.
            if (f.Texte("halo", "forme", "").ToLowerInvariant() == "disque")
            {
                // Runs after epaisseur has been read, so a legacy "disque" value overrides
                // whatever thickness the file gave and sets the solid-disc value of 200.
                r.HaloEpaisseur = HaloEpaisseurPleine;
            }
            r.HaloOpacite = f.Entier("halo", "opacite", d.HaloOpacite, 5, 100);
            r.HaloRaccourci = f.LireRaccourci("halo", "raccourci", d.HaloRaccourci);
            // Every raccourci_actif key falls back to a literal false rather than to d; the field
            // initializers are also false, so the result is the same.
            r.HaloRaccourciActif = f.Booleen("halo", "raccourci_actif", false);

            r.ClicsActifs = f.Booleen("clics", "actif", d.ClicsActifs);
            r.ClicGauche = f.Couleur("clics", "couleur_gauche", d.ClicGauche);
            r.ClicDroit = f.Couleur("clics", "couleur_droit", d.ClicDroit);
            r.ClicMolette = f.Couleur("clics", "couleur_molette", d.ClicMolette);
            r.ClicTaille = f.Entier("clics", "taille", d.ClicTaille, 10, 400);
            r.ClicDuree = f.Entier("clics", "duree", d.ClicDuree, 0, 5000);
            r.ClicOpacite = f.Entier("clics", "opacite", d.ClicOpacite, 5, 100);
            r.ClicsRaccourci = f.LireRaccourci("clics", "raccourci", d.ClicsRaccourci);
            r.ClicsRaccourciActif = f.Booleen("clics", "raccourci_actif", false);

            r.ProjecteurActif = f.Booleen("projecteur", "actif", d.ProjecteurActif);
            r.ProjecteurTaille = f.Entier("projecteur", "taille", d.ProjecteurTaille, 50, 2000);
            r.ProjecteurAssombrissement = f.Entier("projecteur", "assombrissement", d.ProjecteurAssombrissement, 0, 95);
            r.ProjecteurFondu = f.Entier("projecteur", "fondu", d.ProjecteurFondu, 0, 500);
            r.ProjecteurRaccourci = f.LireRaccourci("projecteur", "raccourci", d.ProjecteurRaccourci);
            r.ProjecteurRaccourciActif = f.Booleen("projecteur", "raccourci_actif", false);

            r.LoupeActive = f.Booleen("loupe", "actif", d.LoupeActive);
            r.LoupeZoom = f.Entier("loupe", "zoom", d.LoupeZoom, 110, 1000);
            r.LoupeTaille = f.Entier("loupe", "taille", d.LoupeTaille, 100, 1000);
            r.LoupeACote = f.Booleen("loupe", "a_cote", d.LoupeACote);
            r.LoupeLissage = f.Booleen("loupe", "lissage", d.LoupeLissage);
            r.LoupeRepere = f.Booleen("loupe", "repere", d.LoupeRepere);
            r.LoupeCouleur = f.Couleur("loupe", "couleur", d.LoupeCouleur);
            r.LoupeRaccourci = f.LireRaccourci("loupe", "raccourci", d.LoupeRaccourci);
            r.LoupeRaccourciActif = f.Booleen("loupe", "raccourci_actif", false);

            // Lowercased first, so "Tout" and "TOUT" both match; an empty or unknown value falls
            // through to d.TouchesMode, which is Maintenues.
            string mode = f.Texte("touches", "mode", "").ToLowerInvariant();
            r.TouchesMode = mode == "tout" ? ModeTouches.Tout
                : mode == "maintenues" ? ModeTouches.Maintenues
                : mode == "raccourcis" ? ModeTouches.Raccourcis
                : d.TouchesMode;
            // Only the first two letters decide: "anglais", "An" or "ANGLAIS" give Anglais.
            // Anything else, including a missing key (read as "francais"), gives Francais.
            r.TouchesLangue = f.Texte("touches", "langue", "francais").ToLowerInvariant().StartsWith("an")
                ? LangueTouches.Anglais : LangueTouches.Francais;
            string position = f.Texte("touches", "position", d.TouchesPosition).ToLowerInvariant();
            // The lowercased value must exactly match one of the six names in PositionsTouches;
            // "bas centre" without the hyphen is rejected and gives "bas-centre".
            r.TouchesPosition = Array.IndexOf(PositionsTouches, position) >= 0 ? position : d.TouchesPosition;
            r.TouchesTaille = f.Entier("touches", "taille", d.TouchesTaille, 10, 120);
            r.TouchesDuree = f.Entier("touches", "duree", d.TouchesDuree, 300, 10000);
            r.TouchesFond = f.Couleur("touches", "couleur_fond", d.TouchesFond);
            r.TouchesTexte = f.Couleur("touches", "couleur_texte", d.TouchesTexte);
            r.TouchesRaccourci = f.LireRaccourci("touches", "raccourci", d.TouchesRaccourci);
            r.TouchesRaccourciActif = f.Booleen("touches", "raccourci_actif", false);

            r.DessinCouleur = f.Couleur("dessin", "couleur", d.DessinCouleur);
            for (int i = 0; i < NombreCouleursPerso; i++)
            {
                // Keys are numbered from 1 (couleur_perso_1 to couleur_perso_3). The fallback is
                // Color.Empty rather than a default color, because Empty marks a free slot.
                r.DessinCouleursPerso[i] = f.Couleur("dessin", "couleur_perso_" + (i + 1), Color.Empty);
            }
            r.DessinEpaisseur = f.Entier("dessin", "epaisseur", d.DessinEpaisseur, 1, 40);
            r.DessinSuitFenetre = f.Booleen("dessin", "suit_la_fenetre", d.DessinSuitFenetre);
            r.DessinRaccourci = f.LireRaccourci("dessin", "raccourci", d.DessinRaccourci);
            r.DessinRaccourciActif = f.Booleen("dessin", "raccourci_actif", false);

            r.BarreVisible = f.Booleen("barre", "visible", d.BarreVisible);
            r.BarreSignature = f.Booleen("barre", "signature", d.BarreSignature);
            r.BarreReduite = f.Booleen("barre", "reduite", d.BarreReduite);
            r.BarrePlacee = f.Booleen("barre", "placee", d.BarrePlacee);
            // The wide range allows negative coordinates, since the toolbar can sit at any screen
            // position.
            r.BarreX = f.Entier("barre", "x", d.BarreX, -100000, 100000);
            r.BarreY = f.Entier("barre", "y", d.BarreY, -100000, 100000);
            string sansQuestion = f.Texte("installation", "ne_plus_proposer", "");
            // The value is kept only if it is at most 20 characters and Version.TryParse accepts
            // it; it is stored in Version's own text form, and anything else becomes "", which
            // means install is offered again. For example "2.1" is kept as "2.1", while "2" or
            // "abc" fail to parse and give "".
            r.InstallationSansQuestion = sansQuestion.Length <= 20 && Version.TryParse(sansQuestion, out var lue)
                ? lue.ToString() : "";

            return r;
        }

        /// <summary>Texte d'un fichier INI, avec un commentaire au-dessus de chaque réglage.</summary>
        public string EnTexte()
        {
            // Writes the same sections and keys that DepuisTexte reads, so saved text can be read
            // back. TouchesActives and DessinActif are not written, so they start false after
            // every load.
            StringBuilder t = new StringBuilder();
            t.AppendLine("; Réglages d'Priraro Halo. Les tailles sont en pixels pour un écran à 100 %.");
            t.AppendLine("; Couleurs au format #RRVVBB. oui / non. Raccourci : Ctrl+Alt+Maj+P, ou aucun.");
            t.AppendLine("; Après une modification : clic droit sur l'icône, puis « Recharger les réglages ».");
            t.AppendLine();

            t.AppendLine("[halo]");
            // Booleans are written as oui/non, which Booleen reads back for the actif keys.
            Ligne(t, "actif", OuiNon(HaloActif));
            Ligne(t, "couleur", Couleurs.Ecrire(HaloCouleur));
            Ligne(t, "taille", HaloTaille);
            Ligne(t, "epaisseur", HaloEpaisseur);
            Ligne(t, "opacite", HaloOpacite);
            Ligne(t, "raccourci", Texte(HaloRaccourci));
            Ligne(t, "raccourci_actif", OuiNon(HaloRaccourciActif));
            t.AppendLine();

            t.AppendLine("[clics]");
            Ligne(t, "actif", OuiNon(ClicsActifs));
            Ligne(t, "couleur_gauche", Couleurs.Ecrire(ClicGauche));
            Ligne(t, "couleur_droit", Couleurs.Ecrire(ClicDroit));
            Ligne(t, "couleur_molette", Couleurs.Ecrire(ClicMolette));
            Ligne(t, "taille", ClicTaille);
            Ligne(t, "duree", ClicDuree);
            Ligne(t, "opacite", ClicOpacite);
            Ligne(t, "raccourci", Texte(ClicsRaccourci));
            Ligne(t, "raccourci_actif", OuiNon(ClicsRaccourciActif));
            t.AppendLine();

            t.AppendLine("[projecteur]");
            Ligne(t, "actif", OuiNon(ProjecteurActif));
            Ligne(t, "taille", ProjecteurTaille);
            Ligne(t, "assombrissement", ProjecteurAssombrissement);
            Ligne(t, "fondu", ProjecteurFondu);
            Ligne(t, "raccourci", Texte(ProjecteurRaccourci));
            Ligne(t, "raccourci_actif", OuiNon(ProjecteurRaccourciActif));
            t.AppendLine();

            t.AppendLine("[loupe]");
            t.AppendLine("; zoom en % (200 = deux fois plus gros). lissage : non = pixels nets, oui = image adoucie.");
            Ligne(t, "actif", OuiNon(LoupeActive));
            Ligne(t, "zoom", LoupeZoom);
            Ligne(t, "taille", LoupeTaille);
            Ligne(t, "a_cote", OuiNon(LoupeACote));
            Ligne(t, "lissage", OuiNon(LoupeLissage));
            Ligne(t, "repere", OuiNon(LoupeRepere));
            Ligne(t, "couleur", Couleurs.Ecrire(LoupeCouleur));
            Ligne(t, "raccourci", Texte(LoupeRaccourci));
            Ligne(t, "raccourci_actif", OuiNon(LoupeRaccourciActif));
            t.AppendLine();

            t.AppendLine("[touches]");
            t.AppendLine("; L'affichage des touches est toujours éteint au démarrage : on l'allume par le menu ou le raccourci.");
            t.AppendLine("; mode : raccourcis (Ctrl + C, Alt + Tab, F2...), maintenues (Ctrl, Maj, Alt seuls aussi) ou tout (le texte tapé aussi). langue : francais ou anglais.");
            t.AppendLine("; position : bas-gauche, bas-centre, bas-droite, haut-gauche, haut-centre, haut-droite.");
            // Writes the same three words that DepuisTexte recognizes for the mode.
            Ligne(t, "mode", TouchesMode == ModeTouches.Tout ? "tout" : TouchesMode == ModeTouches.Maintenues ? "maintenues" : "raccourcis");
            // Written as "anglais" or "francais"; on reading, only the "an" prefix matters.
            Ligne(t, "langue", TouchesLangue == LangueTouches.Anglais ? "anglais" : "francais");
            Ligne(t, "position", TouchesPosition);
            Ligne(t, "taille", TouchesTaille);
            Ligne(t, "duree", TouchesDuree);
            Ligne(t, "couleur_fond", Couleurs.Ecrire(TouchesFond));
            Ligne(t, "couleur_texte", Couleurs.Ecrire(TouchesTexte));
            Ligne(t, "raccourci", Texte(TouchesRaccourci));
            Ligne(t, "raccourci_actif", OuiNon(TouchesRaccourciActif));
            t.AppendLine();

            t.AppendLine("[dessin]");
            t.AppendLine("; Couleur et épaisseur de départ. Les outils se choisissent dans la barre d'outils.");
            Ligne(t, "couleur", Couleurs.Ecrire(DessinCouleur));
            for (int i = 0; i < NombreCouleursPerso; i++)
            {
                // An empty slot is written as an empty value instead of a color, which keeps the
                // key present and marks the slot as free.
                Ligne(t, "couleur_perso_" + (i + 1),
                    DessinCouleursPerso[i].IsEmpty ? "" : Couleurs.Ecrire(DessinCouleursPerso[i]));
            }
            Ligne(t, "epaisseur", DessinEpaisseur);
            Ligne(t, "suit_la_fenetre", OuiNon(DessinSuitFenetre));
            Ligne(t, "raccourci", Texte(DessinRaccourci));
            Ligne(t, "raccourci_actif", OuiNon(DessinRaccourciActif));
            t.AppendLine();

            t.AppendLine("[barre]");
            t.AppendLine("; La barre d'outils se déplace à la souris ; sa position est notée ici.");
            Ligne(t, "visible", OuiNon(BarreVisible));
            Ligne(t, "signature", OuiNon(BarreSignature));
            Ligne(t, "reduite", OuiNon(BarreReduite));
            Ligne(t, "placee", OuiNon(BarrePlacee));
            Ligne(t, "x", BarreX);
            Ligne(t, "y", BarreY);
            t.AppendLine();

            t.AppendLine("[installation]");
            t.AppendLine("; Version pour laquelle il ne faut plus proposer d'installer le logiciel au lancement (vide : le proposer).");
            // An empty string here leaves the value blank after the equals sign, which DepuisTexte
            // reads back as "".
            Ligne(t, "ne_plus_proposer", InstallationSansQuestion);
            return t.ToString();
        }

        /// <summary>
        /// Append(object) writes the value's text form, so integers come out as plain digits and
        /// strings as they are, in the form "key = value".
        /// </summary>
        private static void Ligne(StringBuilder t, string cle, object valeur)
        {
            t.Append(cle).Append(" = ").Append(valeur).AppendLine();
        }

        private static string OuiNon(bool valeur)
        {
            return valeur ? "oui" : "non";
        }

        private static string Texte(Raccourci r)
        {
            // An empty shortcut is written as "aucun", the word the file header names for no
            // shortcut.
            return r.EstVide ? "aucun" : r.ToString();
        }

        /// <summary>
        /// Equal to the upper bound of the thickness range accepted in DepuisTexte, so the thickest
        /// setting is the solid disc.
        /// </summary>
        public const int HaloEpaisseurPleine = 200;

        public bool HaloActif = true;
        public Color HaloCouleur = Color.FromArgb(16, 198, 102);
        public int HaloTaille = 70;
        // Épaisseur du halo en pixels (à 100 %) ; à HaloEpaisseurPleine, c'est un disque uni.
        public int HaloEpaisseur = 6;
        public int HaloOpacite = 70;
        /// <summary>
        /// Defaults are built by parsing shortcut text through Creer, so they use the same text
        /// form as the INI file.
        /// </summary>
        public Raccourci HaloRaccourci = Creer("Ctrl+Alt+Maj+H");
        public bool HaloRaccourciActif;

        public bool ClicsActifs = true;
        public Color ClicGauche = Color.FromArgb(112, 0, 192);
        public Color ClicDroit = Color.FromArgb(255, 138, 0);
        public Color ClicMolette = Color.FromArgb(64, 240, 224);
        public int ClicTaille = 60;              // diamètre du rond
        public int ClicDuree = 600;
        public int ClicOpacite = 70;
        public Raccourci ClicsRaccourci = Creer("Ctrl+Alt+Maj+C");
        public bool ClicsRaccourciActif;

        // Projecteur : un halo clair qui suit la souris, le reste de l'écran s'éteint.
        public bool ProjecteurActif;
        public int ProjecteurTaille = 360;       // diamètre du cercle clair, en pixels
        public int ProjecteurAssombrissement = 70; // 0 à 95 : l'assombrissement du reste de l'écran
        public int ProjecteurFondu = 40;         // adoucissement du bord, en pixels
        public Raccourci ProjecteurRaccourci = Creer("Ctrl+Alt+Maj+P");
        public bool ProjecteurRaccourciActif;

        // Loupe : zoom autour de la souris, dans une bulle du style des effets ci-dessus.
        public bool LoupeActive;
        public int LoupeZoom = 200;      // x100 : 200 = l'écran deux fois plus gros
        public int LoupeTaille = 175;    // diamètre de la bulle, en pixels
        public bool LoupeACote = true;   // à côté de la souris plutôt qu'autour
        public bool LoupeLissage = true; // image adoucie plutôt que pixels nets
        public bool LoupeRepere;         // réticule au centre de la bulle
        public Color LoupeCouleur = Color.FromArgb(112, 0, 192); // couleur du réticule
        public Raccourci LoupeRaccourci = Creer("Ctrl+Alt+Maj+L");
        public bool LoupeRaccourciActif;

        /// <summary>
        /// Not read from or written to the INI text, so key display always starts off, as the
        /// comment in the [touches] section states.
        /// </summary>
        public bool TouchesActives;
        public ModeTouches TouchesMode = ModeTouches.Maintenues;
        /// <summary>
        /// Fixed list of accepted positions; DepuisTexte checks the read value against it with
        /// Array.IndexOf.
        /// </summary>
        public static readonly string[] PositionsTouches =
        {
            "bas-gauche", "bas-centre", "bas-droite",
            "haut-gauche", "haut-centre", "haut-droite"
        };
        public LangueTouches TouchesLangue = LangueTouches.Francais;
        public string TouchesPosition = "bas-centre";
        public int TouchesTaille = 28;     // hauteur du texte
        public int TouchesDuree = 1800;
        public Color TouchesFond = Color.FromArgb(90, 0, 160);
        public Color TouchesTexte = Color.White;
        public Raccourci TouchesRaccourci = Creer("Ctrl+Alt+Maj+T");
        public bool TouchesRaccourciActif;

        public bool DessinActif;
        public Color DessinCouleur = Color.FromArgb(112, 0, 192);
        /// <summary>
        /// Sets the size of DessinCouleursPerso and the loop count in both DepuisTexte and EnTexte.
        /// </summary>
        public const int NombreCouleursPerso = 3;
        // Couleurs personnelles du dessin, gardées dans le fichier des réglages.
        // Empty = l'emplacement est libre.
        public Color[] DessinCouleursPerso = new Color[NombreCouleursPerso];
        public int DessinEpaisseur = 5;
        public bool DessinSuitFenetre = true;
        public Raccourci DessinRaccourci = Creer("Ctrl+Alt+Maj+D");
        public bool DessinRaccourciActif;
        // Barre d'outils de l'écran dessin.
        public bool BarreReduite;
        public bool BarrePlacee;
        public int BarreX;
        public int BarreY;
        public bool BarreVisible = true;
        public bool BarreSignature = true;

        // Version pour laquelle l'utilisateur a décliné, une fois pour toutes, l'installation
        // automatique au démarrage. Vide = pas encore répondu.
        public string InstallationSansQuestion = "";

        // Remet une page (onglet des Réglages) à ses valeurs d'origine. Renvoie faux si la page
        // n'existe pas.
        public bool RemettreParDefaut(string page)
        {
            // Fresh instance whose field initializers supply the default values being copied back.
            Reglages d = new Reglages();
            // The page names are matched exactly, case included. Only the fields listed under a
            // page are reset: an effect's on/off flag, such as HaloActif, and the toolbar fields
            // are left as they are.
            switch (page)
            {
                case "Halo":
                    HaloCouleur = d.HaloCouleur; HaloTaille = d.HaloTaille;
                    HaloEpaisseur = d.HaloEpaisseur; HaloOpacite = d.HaloOpacite;
                    break;
                case "Clics":
                    ClicGauche = d.ClicGauche; ClicDroit = d.ClicDroit; ClicMolette = d.ClicMolette;
                    ClicTaille = d.ClicTaille; ClicDuree = d.ClicDuree; ClicOpacite = d.ClicOpacite;
                    break;
                case "Projecteur":
                    ProjecteurTaille = d.ProjecteurTaille;
                    ProjecteurAssombrissement = d.ProjecteurAssombrissement;
                    ProjecteurFondu = d.ProjecteurFondu;
                    break;
                case "Loupe":
                    LoupeZoom = d.LoupeZoom; LoupeTaille = d.LoupeTaille; LoupeACote = d.LoupeACote;
                    LoupeLissage = d.LoupeLissage; LoupeRepere = d.LoupeRepere;
                    LoupeCouleur = d.LoupeCouleur;
                    break;
                case "Touches":
                    TouchesMode = d.TouchesMode; TouchesLangue = d.TouchesLangue;
                    TouchesPosition = d.TouchesPosition; TouchesTaille = d.TouchesTaille;
                    TouchesDuree = d.TouchesDuree; TouchesFond = d.TouchesFond;
                    TouchesTexte = d.TouchesTexte;
                    break;
                case "Dessin":
                    DessinCouleur = d.DessinCouleur; DessinEpaisseur = d.DessinEpaisseur;
                    DessinSuitFenetre = d.DessinSuitFenetre;
                    break;
                // Resets both each shortcut and its enabled flag, so after this every shortcut is
                // back to its Ctrl+Alt+Maj combination and switched off.
                case "Raccourcis":
                    HaloRaccourci = d.HaloRaccourci; HaloRaccourciActif = d.HaloRaccourciActif;
                    ClicsRaccourci = d.ClicsRaccourci; ClicsRaccourciActif = d.ClicsRaccourciActif;
                    ProjecteurRaccourci = d.ProjecteurRaccourci;
                    ProjecteurRaccourciActif = d.ProjecteurRaccourciActif;
                    LoupeRaccourci = d.LoupeRaccourci; LoupeRaccourciActif = d.LoupeRaccourciActif;
                    TouchesRaccourci = d.TouchesRaccourci;
                    TouchesRaccourciActif = d.TouchesRaccourciActif;
                    DessinRaccourci = d.DessinRaccourci; DessinRaccourciActif = d.DessinRaccourciActif;
                    break;
                default:
                    // Unknown page: nothing has been changed.
                    return false;
            }
            return true;
        }

        /// <summary>Copie indépendante des réglages (tableaux dupliqués), pour tester sans toucher au réel.</summary>
        public Reglages Copier()
        {
            // MemberwiseClone copies every field into a new object, but the copy would still share
            // the custom-color array.
            Reglages copie = (Reglages)MemberwiseClone();
            // Gives the copy its own array, so changing a custom color on the copy does not reach
            // these settings.
            copie.DessinCouleursPerso = (Color[])DessinCouleursPerso.Clone();
            return copie;
        }

        private static Raccourci Creer(string texte)
        {
            // The return value of Lire is ignored; whatever Lire places in r is returned as the
            // default shortcut.
            Raccourci.Lire(texte, out Raccourci r);
            return r;
        }
    }
}
