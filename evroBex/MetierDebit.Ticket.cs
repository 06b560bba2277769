/*
 * Holds the header data of an imported sale ticket and adds return lines and voucher payments to a
 * MetierDebit. A static semaphore lets only one import hold it at a time. AddRetourLien looks up a
 * SKU among the lines of an original ticket and adds a return line for it. AddBonModReg looks for
 * a voucher that no saved payment uses yet and turns it into a payment of its amount.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using RepGestionSQL;
using TAction = ralrifen_GestionStock.QueVeuxTu.TAction;

namespace evroBex
{
    public partial class MetierDebit
    {
        public partial class Ticket
        {
            /// <summary>
            /// Initial and maximum count are both 1, so a second Wait blocks until the holder calls
            /// Release; every Wait must be paired with a Release.
            /// </summary>
            [Description("Une importation à la fois")]
            public static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);

            [Description("Identifiant unique du ticket chez le central")]
            public string TagMeta;

            [Description("Date de la vente")]
            public DateTime? DateValeur;

            [Description("Code du magasin")]
            public int? CodeMagasin;

            [Description("Code de la caisse")]
            public int? Caisse;

            [Description("Heure de la vente")]
            public DateTime? Heure;

            [Description("Client de la vente")]
            public torbeZo.MetierClient.Client Client;

            [Description("Vente annulée")]
            public bool Annulation;

            [Description("TagMeta du ticket que celui-ci annule")]
            public string TagMetaLienAnnulation;

            [Description("TagMeta du ticket que celui-ci modifie")]
            public string TagMetaLienModification;
        }

        /// <summary>A return line for the line of that SKU in the original ticket; null when it has none.</summary>
        public DetVte AddRetourLien(ContexteMetier ContexteMetier, MetierDebit Origine, string Sku)
        {
            // The SKU is trimmed and its leading zeros dropped before a case-insensitive match on
            // the line code, so " 000123 " finds the line coded "123"; the first matching line
            // wins.
            var ligne = Origine.GetDetVtes().FirstOrDefault(d => string.Equals(d.Code, Sku.Trim().TrimStart('0'), StringComparison.OrdinalIgnoreCase));
            // The new line reuses the stored code of the matched line rather than the raw SKU.
            return ligne == null ? null : AddDetail(ContexteMetier, ligne.Code, TAction.Retour);
        }

        /// <summary>The voucher of that code as a payment of its amount; null when it does not exist or is used.</summary>
        public ModReg AddBonModReg(ContexteMetier ContexteMetier, string Code)
        {
            ModReg modReg = null;
            // The query keeps a voucher with that code only if no saved payment references it,
            // pairs it with a reglement of voucher behaviour, and reads a single row.
            ContexteMetier.SQLReader("SELECT b.no_bon, b.montant, r.type_reg FROM bon b, reglement r WHERE b.code = @p0 AND r.comportement = @p1 AND NOT EXISTS (SELECT 1 FROM payments p WHERE p.no_bon = b.no_bon) LIMIT 1", data =>
            {
                var noBon = data.DataReader.GetInt64(0);
                // NOT EXISTS only sees saved payments, so this also skips a voucher already placed
                // on this ticket but not yet saved; modReg then stays null.
                if (GetModRegs().Any(m => (long?)m._Payment["no_bon"] == noBon))
                    return;
                modReg = AddModReg(data.DataReader.GetString(2), data.DataReader.GetDecimal(1));
                modReg._Payment["no_bon"] = noBon;
            }, Code, (int)ComportementReglement.Bon);
            // Null when no row matched or the voucher was already on the ticket.
            return modReg;
        }
    }
}
