-- Schema of the back office (PostgreSQL 15). Every key defaults to (sequence << 14) | NUR,
-- the NUR being this database's own, kept in its one parametre row.

CREATE TABLE parametre (
    nur integer NOT NULL DEFAULT 1,
    taxedefault bigint,
    tailledecimal integer NOT NULL DEFAULT 2,
    typeaffichagevte integer NOT NULL DEFAULT 2,
    datelimite timestamp,
    cle_privee text,
    dossier_archive text NOT NULL DEFAULT '/tmp/enterprise-archives'
);
INSERT INTO parametre DEFAULT VALUES;

CREATE SEQUENCE cle_seq;
CREATE FUNCTION nouvelle_cle() RETURNS bigint LANGUAGE sql VOLATILE
    AS $$ SELECT (nextval('cle_seq') << 14) | (SELECT nur FROM parametre) $$;

-- The given SQL compares text codes with unquoted numbers.
CREATE FUNCTION texte_egal_nombre(text, bigint) RETURNS boolean LANGUAGE sql IMMUTABLE
    AS $$ SELECT $1 = $2::text $$;
CREATE OPERATOR = (LEFTARG = text, RIGHTARG = bigint, FUNCTION = texte_egal_nombre);

-- Articles
CREATE TABLE niveau1 (no_niveau1 bigint PRIMARY KEY DEFAULT nouvelle_cle(), libelle text);
CREATE TABLE niveau2 (no_niveau2 bigint PRIMARY KEY DEFAULT nouvelle_cle(), libelle text);
CREATE TABLE niveau3 (no_niveau3 bigint PRIMARY KEY DEFAULT nouvelle_cle(), libelle text);
CREATE TABLE niveau4 (no_niveau4 bigint PRIMARY KEY DEFAULT nouvelle_cle(), libelle text);
CREATE TABLE marque (no_marque bigint PRIMARY KEY DEFAULT nouvelle_cle(), nom text);
CREATE TABLE groupe_taxe (
    no_groupe_taxe bigint PRIMARY KEY DEFAULT nouvelle_cle(),
    taxe1 numeric NOT NULL DEFAULT 0, taxe1_1 numeric NOT NULL DEFAULT 0, taxe1_2 numeric NOT NULL DEFAULT 0,
    taxe2 numeric NOT NULL DEFAULT 0, code_tva integer NOT NULL DEFAULT 0
);
CREATE TABLE classification (
    no_classification bigint PRIMARY KEY DEFAULT nouvelle_cle(),
    t_coderef text, libelle text, no_groupe_taxe bigint, quarantaine integer NOT NULL DEFAULT 0
);
CREATE VIEW vterfs AS
    SELECT no_classification AS no_sous_famille, t_coderef AS code_rfs, libelle, no_groupe_taxe, quarantaine FROM classification;
CREATE TABLE modele (
    no_modele bigint PRIMARY KEY DEFAULT nouvelle_cle(),
    code_modele text, libelle text, no_marque bigint, no_sous_famille bigint, no_groupe_taxe bigint,
    ecotaxeht numeric, quarantaine integer NOT NULL DEFAULT 0
);
CREATE TABLE critmod (
    no_critmod bigint PRIMARY KEY DEFAULT nouvelle_cle(),
    no_modele bigint, no_niveau1 bigint, no_niveau2 bigint, no_niveau3 bigint, no_niveau4 bigint,
    no_classification bigint, no_collection bigint NOT NULL DEFAULT 0, libelle text,
    quarantaine integer NOT NULL DEFAULT 0
);
CREATE TABLE libtaille (no_libtaille bigint PRIMARY KEY DEFAULT nouvelle_cle(), libelle text, ordre integer NOT NULL DEFAULT 0);
CREATE TABLE article (
    no_article bigint PRIMARY KEY DEFAULT nouvelle_cle(),
    no_critmod bigint, no_libtaille bigint, no_magasin bigint, pva numeric NOT NULL DEFAULT 0, pvaht numeric
);
CREATE TABLE code (no_code bigint PRIMARY KEY DEFAULT nouvelle_cle(), code text NOT NULL, type integer NOT NULL DEFAULT 0);
CREATE TABLE critcode (no_critcode bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_code bigint, no_critmod bigint, no_libtaille bigint);
-- Dated sale (promo false) and promotion (promo true) prices of an article.
CREATE TABLE prixsolde (
    no_prixsolde bigint PRIMARY KEY DEFAULT nouvelle_cle(),
    no_article bigint NOT NULL, date_debut date NOT NULL, date_fin date NOT NULL, pvs numeric NOT NULL, promo boolean NOT NULL DEFAULT false
);

-- Orders, receptions, transfers and barcode batches
CREATE TABLE entcde (no_entcde bigint PRIMARY KEY DEFAULT nouvelle_cle(), tag text);
CREATE TABLE ligcde (no_ligcde bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_entcde bigint);
CREATE TABLE detcde (
    no_detcde bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_ligcde bigint, no_article bigint,
    qt_cde bigint NOT NULL DEFAULT 0, qt_liv bigint NOT NULL DEFAULT 0, qt_ann bigint NOT NULL DEFAULT 0
);
CREATE TABLE entmvt (no_entmvt bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_entcde bigint);
CREATE TABLE ligmvt (no_ligmvt bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_entmvt bigint);
CREATE TABLE detmvt (
    no_detmvt bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_ligmvt bigint, no_article bigint, no_detcde bigint,
    qt_lcde bigint NOT NULL DEFAULT 0, qt_reliquat bigint NOT NULL DEFAULT 0, qt_liv bigint NOT NULL DEFAULT 0
);
CREATE TABLE mvtlig (no_mvtlig bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_mvtmagasin bigint);
CREATE TABLE mvtdet (
    no_mvtdet bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_mvtlig bigint, no_article bigint,
    qt_cde bigint NOT NULL DEFAULT 0, qt_mvtcde bigint NOT NULL DEFAULT 0, qt_a bigint NOT NULL DEFAULT 0
);
CREATE TABLE entrecbar (no_entrecbar bigint PRIMARY KEY DEFAULT nouvelle_cle(), libelle text);
CREATE TABLE reccode (
    no_reccode bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_entrecbar bigint, code text,
    qte_d bigint NOT NULL DEFAULT 0, quarantaine integer NOT NULL DEFAULT 0
);
CREATE TABLE enttrabar (no_enttrabar bigint PRIMARY KEY DEFAULT nouvelle_cle(), libelle text);
CREATE TABLE tracode (
    no_tracode bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_enttrabar bigint, code text,
    qte_d bigint NOT NULL DEFAULT 0, quarantaine integer NOT NULL DEFAULT 0
);

-- Stores, sales days and tickets
CREATE TABLE magasin (
    no_magasin bigint PRIMARY KEY DEFAULT nouvelle_cle(), code_magasin integer, nom text,
    enpvht boolean NOT NULL DEFAULT false, quarantaine integer NOT NULL DEFAULT 0
);
CREATE TABLE vendeur (no_vendeur bigint PRIMARY KEY DEFAULT nouvelle_cle(), code_vendeur integer, nom text, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE reglement (no_reglement bigint PRIMARY KEY DEFAULT nouvelle_cle(), type_reg text NOT NULL, libelle text, comportement integer NOT NULL DEFAULT 0);
CREATE TABLE libelleproduit (no_libelleproduit bigint PRIMARY KEY DEFAULT nouvelle_cle(), libelle text UNIQUE);
CREATE TABLE entvte (
    no_entvte bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_magasin bigint, caisse smallint, date_vte date,
    datecreate timestamp NOT NULL DEFAULT now(), ouverture timestamp, cloture boolean NOT NULL DEFAULT false,
    findejournee boolean NOT NULL DEFAULT false, quarantaine integer NOT NULL DEFAULT 0
);
CREATE TABLE ligvte (
    no_ligvte bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_entvte bigint, no_vendeur bigint, no_carte bigint,
    heure timestamp NOT NULL DEFAULT now(), tag text, tagmeta text, libelle text, annulation boolean NOT NULL DEFAULT false,
    no_ligvteann bigint, no_ligvtemodif bigint, quarantaine integer NOT NULL DEFAULT 0
);
CREATE TABLE detvte (
    no_detvte bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_ligvte bigint, no_article bigint, no_critmod bigint,
    no_sous_famille bigint, no_libelleproduit bigint, no_vendeur bigint, no_collection bigint, code text,
    qt_vte integer NOT NULL DEFAULT 1, pv numeric NOT NULL DEFAULT 0, pvuht numeric, pvs numeric NOT NULL DEFAULT 0,
    pvusaisie numeric, pvtttc numeric, statut integer NOT NULL DEFAULT 0, defectueux boolean NOT NULL DEFAULT false,
    venteenpoint boolean NOT NULL DEFAULT false, remisettc numeric NOT NULL DEFAULT 0, remiseautoru numeric NOT NULL DEFAULT 0,
    taxe1 numeric NOT NULL DEFAULT 1, taxe1_1 numeric, taxe1_2 numeric, taxe2 numeric, code_tva integer NOT NULL DEFAULT 0,
    code_ligne integer NOT NULL DEFAULT 0, issoldeauto boolean NOT NULL DEFAULT false, pvsauto numeric, pvs_p numeric, pvs_a numeric,
    heure timestamp, groupe_edit integer NOT NULL DEFAULT 0, pointcadeau integer, quarantaine integer NOT NULL DEFAULT 0
);
-- A ticket's payments; a gift voucher set on a cheque payment is kept in its bon_ columns.
CREATE TABLE payments (
    no_payments bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_ligvte bigint, no_reglement bigint, no_bon bigint,
    rg numeric NOT NULL DEFAULT 0, transacid text, tagvalide boolean NOT NULL DEFAULT true, desactivation boolean NOT NULL DEFAULT false,
    bon_cheque boolean, bon_montant numeric, bon_pourcentage numeric, bon_point integer NOT NULL DEFAULT 0
);

-- Returns the price of the dated prices of an article: in force at the date, the next one to come, the last one past.
CREATE FUNCTION returnsolde(bigint, date, boolean, boolean, boolean, boolean, text) RETURNS numeric LANGUAGE sql STABLE
    AS $$ SELECT COALESCE((SELECT pvs FROM prixsolde WHERE no_article = $1 AND $2 BETWEEN date_debut AND date_fin
        AND ((promo AND $4) OR (NOT promo AND $3)) ORDER BY date_debut DESC LIMIT 1), 0) $$;
CREATE FUNCTION returnprochainsolde(bigint, date, boolean, boolean, boolean, boolean) RETURNS numeric LANGUAGE sql STABLE
    AS $$ SELECT COALESCE((SELECT pvs FROM prixsolde WHERE no_article = $1 AND date_debut > $2
        AND ((promo AND $4) OR (NOT promo AND $3)) ORDER BY date_debut LIMIT 1), 0) $$;
CREATE FUNCTION returnanciensolde(bigint, date, boolean, boolean, boolean, boolean) RETURNS numeric LANGUAGE sql STABLE
    AS $$ SELECT COALESCE((SELECT pvs FROM prixsolde WHERE no_article = $1 AND date_fin < $2
        AND ((promo AND $4) OR (NOT promo AND $3)) ORDER BY date_fin DESC LIMIT 1), 0) $$;

-- Members, loyalty cards and their rewards, vouchers, accounts, external keys
CREATE TABLE membre (no_membre bigint PRIMARY KEY DEFAULT nouvelle_cle(), nom text, no_magasin bigint);
CREATE TABLE typecarte (no_typecarte bigint PRIMARY KEY DEFAULT nouvelle_cle(), libelle text, actioncarte integer NOT NULL DEFAULT 1);
CREATE TABLE carte (
    no_carte bigint PRIMARY KEY DEFAULT nouvelle_cle(), code text, no_membre bigint, no_typecarte bigint,
    no_magasin bigint, date_fin date, points integer NOT NULL DEFAULT 0, pointflottant integer NOT NULL DEFAULT 0,
    date_finflottant date, t_lastmodif timestamp NOT NULL DEFAULT now(), quarantaine integer NOT NULL DEFAULT 0
);
CREATE TABLE recompense (
    no_recompense bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_typecarte bigint, point integer NOT NULL DEFAULT 0,
    montant numeric, pourcentage numeric
);
CREATE TABLE bon (no_bon bigint PRIMARY KEY DEFAULT nouvelle_cle(), code text, no_membre bigint, montant numeric NOT NULL DEFAULT 0);
CREATE TABLE encompte (no_encompte bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_membre bigint, montant numeric NOT NULL DEFAULT 0);
CREATE TABLE cachemembre (no_cachemembre bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_membre bigint, prefix text, cle text);

-- NF525 grand totals
CREATE TABLE societe (no_societe bigint PRIMARY KEY DEFAULT nouvelle_cle(), nom text, date_exercice date, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE grandticket (
    no_grandticket bigint PRIMARY KEY DEFAULT nouvelle_cle(), no_ligvte bigint, montantpartaux text,
    gt numeric(18,2), gtr numeric(18,2), gtp numeric(18,2), heurecloture timestamp, signature text
);
CREATE TABLE grandtotal (
    no_grandtotal bigint PRIMARY KEY DEFAULT nouvelle_cle(), code_grandtotal text, montantpartaux text,
    gt numeric(18,2), gtr numeric(18,2), gtp numeric(18,2), heurecloture timestamp, signature text
);
CREATE TABLE grandtotalperiode (
    no_grandtotalperiode bigint PRIMARY KEY DEFAULT nouvelle_cle(), code_grandtotalperiode text UNIQUE,
    montantpartaux text, gt numeric(18,2), gtp numeric(18,2), gtr numeric(18,2),
    montantpartaux_dv text, gt_dv numeric(18,2), gtp_dv numeric(18,2), gtr_dv numeric(18,2),
    heurecloture timestamp, version integer NOT NULL DEFAULT 0, signature text, terminer boolean
);
CREATE TABLE grandtotalperiodeexercice (LIKE grandtotalperiode INCLUDING DEFAULTS);
ALTER TABLE grandtotalperiodeexercice RENAME COLUMN no_grandtotalperiode TO no_grandtotalperiodeexercice;
ALTER TABLE grandtotalperiodeexercice RENAME COLUMN code_grandtotalperiode TO code_grandtotalperiodeexercice;
