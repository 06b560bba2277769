/*
 * Creates, loads and saves members (membre) and links them to outside keys stored in cachemembre
 * as prefix and key pairs. Instances come only from LoadFromClient, which reads an existing row,
 * or CreateClient, which starts an empty one. The nested Client type imports a new member with a
 * card and its keys; WebConnectClientMinimal finds a member by number or outside reference and
 * updates it. In both, the member is saved before its number is used to write the card or key
 * rows.
 */
using System.Collections.Generic;
using System.ComponentModel;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;

namespace torbeZo
{
    /// <summary>
    /// A client (membre) and the external keys it is known by (cachemembre).
    /// </summary>
    public class MetierClient : CMetier
    {
        private TClassTable _Membre;

        private MetierClient(ContexteMetier ContexteMetier)
        {
            Initialise(ContexteMetier);
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _Membre = new TClassTables(Parent, new TRefTable("membre"), ContexteCMetier);
            return new TClassTable[] { _Membre };
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        public static MetierClient LoadFromClient(ContexteMetier ContexteMetier, long NoMembre)
        {
            var client = new MetierClient(ContexteMetier);
            client._Membre.Read(ContexteMetier, NoMembre);
            return client;
        }

        public static MetierClient CreateClient(ContexteMetier ContexteMetier)
        {
            return new MetierClient(ContexteMetier);
        }

        public long GetMembreNoMembre()
        {
            return (long)_Membre["no_membre"];
        }

        /// <summary>
        /// A pair already present is left as it is, even when it belongs to another member, so each
        /// prefix and key points to one member only; duplicates in one call add nothing.
        /// </summary>
        private static void _AjouteCle(ContexteMetier ContexteMetier, long NoMembre, string Prefix, string Cle)
        {
            ContexteMetier.Execute("INSERT INTO cachemembre (no_membre, prefix, cle) SELECT @p0, @p1, @p2 WHERE NOT EXISTS (SELECT 1 FROM cachemembre WHERE prefix = @p1 AND cle = @p2)", NoMembre, Prefix, Cle);
        }

        [Description("Client")]
        public class Client
        {
            [Description("Nom du client")]
            public string Nom;

            [Description("Clés extérieures du client")]
            public List<string> Cles = new List<string>();

            /// <summary>Makes the member, a card of its own and its keys under the central's prefix.</summary>
            public static void Importation(ContexteMetier ContexteMetier, ralrifen_Systeme.MetaCentral.MetaComportement MetaComportement, Client Client)
            {
                // The member is saved first, so its number exists when the card and keys are
                // written.
                var client = CreateClient(ContexteMetier);
                client._Membre["nom"] = Client.Nom;
                client.Sauvegarde(ContexteMetier);
                // The card gets only its member; its other columns are left to the table.
                ContexteMetier.Execute("INSERT INTO carte (no_membre) VALUES (@p0)", client.GetMembreNoMembre());
                foreach (var cle in Client.Cles)
                    _AjouteCle(ContexteMetier, client.GetMembreNoMembre(), MetaComportement.PrefixClient, cle);
            }
        }

        [Description("Client minimal")]
        public class WebConnectClientMinimal
        {
            [Description("Numéro unique du client")]
            public long? No;

            [Description("Référence extérieure du client")]
            public string RefExt;

            public bool IsEmpty()
            {
                // A reference of only spaces counts as no reference.
                return No == null && string.IsNullOrWhiteSpace(RefExt);
            }

            /// <summary>The member of that number, or known by that reference under the prefix.</summary>
            public long? GetNoMembre(ContexteMetier ContexteMetier, string Prefix)
            {
                // A given number wins over RefExt, which is then ignored; the query confirms the
                // number exists in membre.
                if (No != null)
                    return (long?)ContexteMetier.SQLReader("SELECT no_membre FROM membre WHERE no_membre = @p0", No.Value);
                // The reference is trimmed, as when stored, and matched only among keys of that
                // prefix.
                return (long?)ContexteMetier.SQLReader("SELECT no_membre FROM cachemembre WHERE prefix = @p0 AND cle = @p1", Prefix, RefExt.Trim());
            }

            /// <summary>Saves the client, in this store when it has none, and keeps its reference.</summary>
            public void UpdateMetierClient(ContexteMetier ContexteMetier, MetierClient Client, string Prefix, long NoMagasin)
            {
                // A client already tied to a store keeps it; only one with none gets this store.
                if (Client._Membre["no_magasin"] == null)
                    Client._Membre["no_magasin"] = NoMagasin;
                Client.Sauvegarde(ContexteMetier);
                // A blank reference adds no key; a reference already held by any member is left
                // unchanged.
                if (!string.IsNullOrWhiteSpace(RefExt))
                    _AjouteCle(ContexteMetier, Client.GetMembreNoMembre(), Prefix, RefExt.Trim());
            }

            public override string ToString()
            {
                // Shows the number when set, else the reference as given.
                return No != null ? No.ToString() : RefExt;
            }
        }
    }
}
