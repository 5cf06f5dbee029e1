/*
 * Builds the first schema for storing e-commerce orders in a Firebird database. It creates an
 * order table with its key sequence and insert trigger, then a read view that fills in missing
 * amounts and master data, then an order-row table and its view, and grants all table privileges
 * on each table and view once it exists. GetMigrationCommands is an iterator, so the caller
 * receives the commands in the order written. That order matters: the trigger uses the sequence,
 * each view reads its table, the row table's foreign key needs the order table, and every grant
 * follows the object it names.
 */
using FirebirdSql.Data.FirebirdClient;

using EvoWorkhorse.Abstractions.Data.Migrations;

using PelteVia.Data.Firebird.Migration;
using PelteVia.Data.Firebird.Security;

using static PelteVia.Data.Firebird.Security.FbGrantSql;

namespace ALVERO.CalvoVo.Data.Evo.Internals.Migrations {

    public class EvoDbCommerce_Init : EvoDatabaseMigration {

        /// <summary>
        /// Every command below only creates objects and none alters or drops anything, which fits a
        /// null starting version and an end version of 1.
        /// </summary>
        public override int? InitialVersion => null;
        public override int FinalVersion => 1;

        /// <summary>
        /// Each yield hands one command to the caller only when the caller asks for the next one.
        /// </summary>
        protected override IEnumerable<FbCommand> GetMigrationCommands(IFbMigrationContext context) {

            // One row per order, keyed by ID. The unique pair (ID_ECOMMERCE, RID) lets a RID
            // appear once per ID_ECOMMERCE, and the unique ID_DOCMAST links each such value to one
            // order at most. The optional ID_CCC, ID_PAG, ID_DEST and ID_SPED are the join keys
            // the view uses to fill blank text columns. Each amount group has LORDO, NETTO and
            // IMPOSTA columns, all nullable, and the view assumes LORDO equals NETTO plus IMPOSTA
            // when it derives a missing one.
            yield return context.CreateCommand(@"CREATE TABLE ALVERO_E2C_ORD (
    ID INTEGER NOT NULL,
    RID VARCHAR(100) NOT NULL,
    RIF VARCHAR(256) NOT NULL,
    DATA_INS BIGINT NOT NULL,
    DATA_MOD BIGINT NOT NULL,
    PAG_CLASS VARCHAR(100),
    PAG_DES VARCHAR(100),
    PAG_RIF VARCHAR(256) CHARACTER SET UTF8,    
    SPED_CLASS VARCHAR(100),
    SPED_DES VARCHAR(100),
    SPED_RIF VARCHAR(256) CHARACTER SET UTF8,    
    NOTE BLOB SUB_TYPE TEXT CHARACTER SET UTF8,
    ID_ECOMMERCE INTEGER NOT NULL,
    ID_VALUTA INTEGER DEFAULT 52 NOT NULL,
    ID_CCC INTEGER,
    ID_PAG INTEGER,
    ID_DEST INTEGER,
    ID_SPED INTEGER,
    ID_DOCMAST INTEGER,                
    FATT_DENOM VARCHAR(256) CHARACTER SET UTF8 NOT NULL, 
    FATT_INDIRIZZO VARCHAR(256) CHARACTER SET UTF8,
    FATT_CAP VARCHAR(10),
    FATT_LOCALITA VARCHAR(100) CHARACTER SET UTF8,    
    FATT_PROV VARCHAR(100),
    FATT_NAZ CHAR(2) DEFAULT 'IT',
    FATT_PIVA VARCHAR(100),
    FATT_CF VARCHAR(100),
    FATT_EMAIL VARCHAR(100) CHARACTER SET UTF8,
    FATT_TEL VARCHAR(100),
    SPED_DENOM VARCHAR(256) CHARACTER SET UTF8,    
    SPED_INDIRIZZO VARCHAR(256) CHARACTER SET UTF8,    
    SPED_CAP VARCHAR(10),
    SPED_LOCALITA VARCHAR(100) CHARACTER SET UTF8,
    SPED_PROV VARCHAR(100),
    SPED_NAZ CHAR(2),
    SPED_EMAIL VARCHAR(100) CHARACTER SET UTF8,    
    SPED_TEL VARCHAR(100),
    TOT_LORDO DECIMAL(18,5),
    TOT_NETTO DECIMAL(18,5),
    TOT_IMPOSTA DECIMAL(18,5),
    SUBTOT_LORDO DECIMAL(18,5),
    SUBTOT_NETTO DECIMAL(18,5),
    SUBTOT_IMPOSTA DECIMAL(18,5),
    DELTA_LORDO DECIMAL(18,5),
    DELTA_NETTO DECIMAL(18,5),
    DELTA_IMPOSTA DECIMAL(18,5),
    SPED_LORDO DECIMAL(18,5),
    SPED_NETTO DECIMAL(18,5),
    SPED_IMPOSTA DECIMAL(18,5),
    CONSTRAINT ALVERO_E2C_ORD_PK PRIMARY KEY (ID),
    CONSTRAINT ALVERO_E2C_ORD_UN UNIQUE (ID_ECOMMERCE,RID),
    CONSTRAINT ALVERO_E2C_ORD_UN_DOCMAST UNIQUE (ID_DOCMAST)
)");

            // Must exist before the trigger below, which advances it by one for each generated ID.
            yield return context.CreateCommand(@"CREATE SEQUENCE G_ALVERO_E2C_ORD");

            // Before each insert, an ID of null or 0 is replaced by the next sequence value. Any
            // other ID is kept as given and does not advance the sequence.
            yield return context.CreateCommand(@"CREATE TRIGGER TG_ALVERO_E2C_ORD for ALVERO_E2C_ORD ACTIVE BEFORE INSERT POSITION 0 AS
    BEGIN
      IF (COALESCE(new.id, 0) = 0) THEN
      BEGIN
        new.id = gen_id(G_ALVERO_E2C_ORD, 1);
      END
    END;");

            // Fills missing order values in two passes. The inner select completes each TOT,
            // SUBTOT, DELTA and SPED group from its own other two members, so TOT_NETTO 100 and
            // TOT_IMPOSTA 22 give TOT_LORDO 122. The outer select then relates the groups as TOT =
            // SUBTOT + DELTA, so SUBTOT_NETTO 100 and DELTA_NETTO -10 give TOT_NETTO 90. Text
            // stored on the order wins over the joined CCC, PAGAMEN, DESTINAS and SPED rows.
            // HAS_SPED is 1 only when the order itself sets at least one SPED_ address or contact
            // column, before any DESTINAS fallback.
            yield return context.CreateCommand(@"CREATE VIEW QEWH_E2C_ORD AS
    SELECT
        ord.ID, ord.RID, ord.RIF, ord.DATA_INS, ord.DATA_MOD,
        ord.PAG_CLASS,
        COALESCE(ord.PAG_DES, pag.PAGAME) AS PAG_DES,
        ord.PAG_RIF,
        ord.SPED_CLASS,
        COALESCE(ord.SPED_DES, sped.RAG) AS SPED_DES,
        ord.SPED_RIF, ord.NOTE,
        ord.ID_ECOMMERCE, ord.ID_VALUTA, ord.ID_CCC, ord.ID_PAG, ord.ID_DEST, ord.ID_SPED, ord.ID_DOCMAST,
        COALESCE(ord.FATT_DENOM, ccc.RAG) AS FATT_DENOM,
        COALESCE(ord.FATT_INDIRIZZO, ccc.INDI) AS FATT_INDIRIZZO,
        COALESCE(ord.FATT_CAP, ccc.CAP) AS FATT_CAP,
        COALESCE(ord.FATT_LOCALITA, ccc.LOCALITA) AS FATT_LOCALITA,
        COALESCE(ord.FATT_PROV, ccc.PROV) AS FATT_PROV,
        COALESCE(ord.FATT_NAZ, ccc.NAZIONE) AS FATT_NAZ,
        COALESCE(ord.FATT_PIVA, ccc.PIVA) AS FATT_PIVA,
        COALESCE(ord.FATT_CF, ccc.CFIS) AS FATT_CF,
        ord.FATT_EMAIL, ord.FATT_TEL,
        IIF(COALESCE(ord.SPED_DENOM, ord.SPED_INDIRIZZO, ord.SPED_CAP, ord.SPED_LOCALITA, ord.SPED_PROV, ord.SPED_NAZ, ord.SPED_EMAIL, ord.SPED_TEL) IS NOT NULL, 1, 0) AS HAS_SPED,
        COALESCE(ord.SPED_DENOM, dest.RAG) AS SPED_DENOM,
        COALESCE(ord.SPED_INDIRIZZO, dest.INDI) AS SPED_INDIRIZZO,
        COALESCE(ord.SPED_CAP, dest.CAP) AS SPED_CAP,
        COALESCE(ord.SPED_LOCALITA, dest.LOCALITA) AS SPED_LOCALITA,
        COALESCE(ord.SPED_PROV, dest.PROV) AS SPED_PROV,
        COALESCE(ord.SPED_NAZ, dest.NAZIONE) AS SPED_NAZ,
        ord.SPED_EMAIL, ord.SPED_TEL,
        COALESCE(ord.TOT_LORDO_AUTO, ord.SUBTOT_LORDO_AUTO + ord.DELTA_LORDO_AUTO) AS TOT_LORDO,
        COALESCE(ord.TOT_NETTO_AUTO, ord.SUBTOT_NETTO_AUTO + ord.DELTA_NETTO_AUTO) AS TOT_NETTO,
        COALESCE(ord.TOT_IMPOSTA_AUTO, ord.SUBTOT_IMPOSTA_AUTO + ord.DELTA_IMPOSTA_AUTO) AS TOT_IMPOSTA,
        COALESCE(ord.SUBTOT_LORDO_AUTO, ord.TOT_LORDO_AUTO - ord.DELTA_LORDO_AUTO) AS SUBTOT_LORDO,
        COALESCE(ord.SUBTOT_NETTO_AUTO, ord.TOT_NETTO_AUTO - ord.DELTA_NETTO_AUTO) AS SUBTOT_NETTO,
        COALESCE(ord.SUBTOT_IMPOSTA_AUTO, ord.TOT_IMPOSTA_AUTO - ord.DELTA_IMPOSTA_AUTO) AS SUBTOT_IMPOSTA,
        COALESCE(ord.DELTA_LORDO_AUTO, ord.TOT_LORDO_AUTO - ord.SUBTOT_LORDO_AUTO) AS DELTA_LORDO,
        COALESCE(ord.DELTA_NETTO_AUTO, ord.TOT_NETTO_AUTO - ord.SUBTOT_NETTO_AUTO) AS DELTA_NETTO,
        COALESCE(ord.DELTA_IMPOSTA_AUTO, ord.TOT_IMPOSTA_AUTO - ord.SUBTOT_IMPOSTA_AUTO) AS DELTA_IMPOSTA,
        ord.SPED_LORDO_AUTO AS SPED_LORDO,
        ord.SPED_NETTO_AUTO AS SPED_NETTO,
        ord.SPED_IMPOSTA_AUTO AS SPED_IMPOSTA,
        TRIM(ec.SHOPURL) AS EC_SHOPURL,
        0 + ec.TIPO AS EC_TIPO
    FROM
    (
       SELECT ord.*,
       COALESCE(ord.TOT_LORDO, ord.TOT_NETTO + ord.TOT_IMPOSTA) AS TOT_LORDO_AUTO,
       COALESCE(ord.TOT_NETTO, ord.TOT_LORDO - ord.TOT_IMPOSTA) AS TOT_NETTO_AUTO,
       COALESCE(ord.TOT_IMPOSTA, ord.TOT_LORDO - ord.TOT_NETTO) AS TOT_IMPOSTA_AUTO,
       COALESCE(ord.SUBTOT_LORDO, ord.SUBTOT_NETTO + ord.SUBTOT_IMPOSTA) AS SUBTOT_LORDO_AUTO,
       COALESCE(ord.SUBTOT_NETTO, ord.SUBTOT_LORDO - ord.SUBTOT_IMPOSTA) AS SUBTOT_NETTO_AUTO,
       COALESCE(ord.SUBTOT_IMPOSTA, ord.SUBTOT_LORDO - ord.SUBTOT_NETTO) AS SUBTOT_IMPOSTA_AUTO,
       COALESCE(ord.DELTA_LORDO, ord.DELTA_NETTO + ord.DELTA_IMPOSTA) AS DELTA_LORDO_AUTO,
       COALESCE(ord.DELTA_NETTO, ord.DELTA_LORDO - ord.DELTA_IMPOSTA) AS DELTA_NETTO_AUTO,
       COALESCE(ord.DELTA_IMPOSTA, ord.DELTA_LORDO - ord.DELTA_NETTO) AS DELTA_IMPOSTA_AUTO,
       COALESCE(ord.SPED_LORDO, ord.SPED_NETTO + ord.SPED_IMPOSTA) AS SPED_LORDO_AUTO,
       COALESCE(ord.SPED_NETTO, ord.SPED_LORDO - ord.SPED_IMPOSTA) AS SPED_NETTO_AUTO,
       COALESCE(ord.SPED_IMPOSTA, ord.SPED_LORDO - ord.SPED_NETTO) AS SPED_IMPOSTA_AUTO
       FROM ALVERO_E2C_ORD ord
    ) AS ord
    LEFT JOIN ECOMMERCE ec ON ec.ID_ECOMMERCE = ord.ID_ECOMMERCE
    LEFT JOIN CCC ccc ON ccc.ID_CLI = ord.ID_CCC
    LEFT JOIN PAGAMEN pag ON pag.ID_PAG = ord.ID_PAG
    LEFT JOIN DESTINAS dest ON dest.ID_DES = ord.ID_DEST
    LEFT JOIN SPED sped ON sped.ID_SPE = ord.ID_SPED;");

            // Grants every table privilege on the order table through FbGrantSql; the same form is
            // used for each table and view after it.
            yield return context.CreateCommand(new FbGrantSql(tablePermissions: new FbTablePermission(FbTablePrivileges.All, table: "ALVERO_E2C_ORD")));

            // The view needs its own grant, because privileges on ALVERO_E2C_ORD do not carry over
            // to a view that reads it.
            yield return context.CreateCommand(new FbGrantSql(tablePermissions: new FbTablePermission(FbTablePrivileges.All, table: "QEWH_E2C_ORD")));

            // One row per order line, keyed by the parent order's ID and POS, so a POS must be
            // unique only within its order. Deleting an order deletes its rows, and changing an
            // order's ID updates ID_PARENT to match. QTA is required. The amount groups follow the
            // order table's pattern, with added UNIT_ columns per unit of QTA and stored
            // DELTA_*_PERCENT ratios that the view fills in when they are null.
            yield return context.CreateCommand(@"CREATE TABLE ALVERO_E2C_ORDROW (
    ID_PARENT INTEGER NOT NULL,
    POS SMALLINT NOT NULL,
    ID_IVA INTEGER,
    ID_AAA INTEGER,
    COD VARCHAR(100),
    NOME VARCHAR(256) CHARACTER SET UTF8 NOT NULL,     
    QTA DECIMAL(18,5) NOT NULL,
    UNIT_LORDO DECIMAL(18,5),
    UNIT_NETTO DECIMAL(18,5),
    UNIT_IMPOSTA DECIMAL(18,5),  
    TOT_LORDO DECIMAL(18,5),
    TOT_NETTO DECIMAL(18,5),
    TOT_IMPOSTA DECIMAL(18,5),  
    SUBTOT_LORDO DECIMAL(18,5),
    SUBTOT_NETTO DECIMAL(18,5),
    SUBTOT_IMPOSTA DECIMAL(18,5),  
    DELTA_LORDO DECIMAL(18,5),
    DELTA_NETTO DECIMAL(18,5),
    DELTA_IMPOSTA DECIMAL(18,5),		  
    DELTA_LORDO_PERCENT DECIMAL(18,5),
    DELTA_NETTO_PERCENT DECIMAL(18,5),
    DELTA_IMPOSTA_PERCENT DECIMAL(18,5),
    CONSTRAINT ALVERO_E2C_ORDROW_PK PRIMARY KEY (ID_PARENT,POS),
    CONSTRAINT ALVERO_E2C_ORDROW_FK FOREIGN KEY (ID_PARENT) REFERENCES ALVERO_E2C_ORD(ID) ON DELETE CASCADE ON UPDATE CASCADE
);");

            // This view uses the same two passes as the order view, and adds unit values and
            // ratios. A missing unit value is the subtotal over QTA, so SUBTOT_NETTO 30 with QTA 3
            // gives 10, and a QTA of 0 makes the query fail for such rows. UNIT_IMPOSTA_PERCENT
            // prefers the joined IVA rate divided by 100, then tax over net per unit, then tax
            // over net per subtotal. The DELTA_*_PERCENT columns are ratios, not differences:
            // SUBTOT 100 and TOT 90 give 0.9. They use only first-pass values, so a TOT known only
            // as SUBTOT plus DELTA leaves them null, and a zero subtotal fails the query.
            yield return context.CreateCommand(@"CREATE VIEW QEWH_E2C_ORDROW AS
    SELECT
        ordRow.ID_PARENT, ordRow.POS,
        ordRow.ID_IVA, ordRow.ID_AAA,
        ordRow.COD, ordRow.NOME, ordRow.QTA,
        COALESCE(ordRow.UNIT_LORDO_AUTO, ordRow.SUBTOT_LORDO_AUTO / ordRow.QTA) AS UNIT_LORDO,
        COALESCE(ordRow.UNIT_NETTO_AUTO, ordRow.SUBTOT_NETTO_AUTO / ordRow.QTA) AS UNIT_NETTO,
        COALESCE(ordRow.UNIT_IMPOSTA_AUTO, ordRow.SUBTOT_IMPOSTA_AUTO / ordRow.QTA) AS UNIT_IMPOSTA,
        COALESCE(ordRow.IVA$ALIVA / 100, ordRow.UNIT_IMPOSTA_AUTO / ordRow.UNIT_NETTO_AUTO, ordRow.SUBTOT_IMPOSTA_AUTO / ordRow.SUBTOT_NETTO_AUTO) AS UNIT_IMPOSTA_PERCENT,
        COALESCE(ordRow.TOT_LORDO_AUTO, ordRow.SUBTOT_LORDO_AUTO + ordRow.DELTA_LORDO_AUTO) AS TOT_LORDO,
        COALESCE(ordRow.TOT_NETTO_AUTO, ordRow.SUBTOT_NETTO_AUTO + ordRow.DELTA_NETTO_AUTO) AS TOT_NETTO,
        COALESCE(ordRow.TOT_IMPOSTA_AUTO, ordRow.SUBTOT_IMPOSTA_AUTO + ordRow.DELTA_IMPOSTA_AUTO) AS TOT_IMPOSTA,
        COALESCE(ordRow.SUBTOT_LORDO_AUTO, ordRow.TOT_LORDO_AUTO - ordRow.DELTA_LORDO_AUTO) AS SUBTOT_LORDO,
        COALESCE(ordRow.SUBTOT_NETTO_AUTO, ordRow.TOT_NETTO_AUTO - ordRow.DELTA_NETTO_AUTO) AS SUBTOT_NETTO,
        COALESCE(ordRow.SUBTOT_IMPOSTA_AUTO, ordRow.TOT_IMPOSTA_AUTO - ordRow.DELTA_IMPOSTA_AUTO) AS SUBTOT_IMPOSTA,
        COALESCE(ordRow.DELTA_LORDO_AUTO, ordRow.TOT_LORDO_AUTO - ordRow.SUBTOT_LORDO_AUTO) AS DELTA_LORDO,
        COALESCE(ordRow.DELTA_NETTO_AUTO, ordRow.TOT_NETTO_AUTO - ordRow.SUBTOT_NETTO_AUTO) AS DELTA_NETTO,
        COALESCE(ordRow.DELTA_IMPOSTA_AUTO, ordRow.TOT_IMPOSTA_AUTO - ordRow.SUBTOT_IMPOSTA_AUTO) AS DELTA_IMPOSTA,
        COALESCE(ordRow.DELTA_LORDO_PERCENT, ordRow.TOT_LORDO_AUTO / ordRow.SUBTOT_LORDO_AUTO) AS DELTA_LORDO_PERCENT,
        COALESCE(ordRow.DELTA_NETTO_PERCENT, ordRow.TOT_NETTO_AUTO / ordRow.SUBTOT_NETTO_AUTO) AS DELTA_NETTO_PERCENT,
        COALESCE(ordRow.DELTA_IMPOSTA_PERCENT, ordRow.TOT_IMPOSTA_AUTO / ordRow.SUBTOT_IMPOSTA_AUTO) AS DELTA_IMPOSTA_PERCENT
    FROM 
    (
        SELECT ordRow.*,
        iva.ALIVA AS IVA$ALIVA,
        COALESCE(ordRow.UNIT_LORDO, ordRow.UNIT_NETTO + ordRow.UNIT_IMPOSTA) AS UNIT_LORDO_AUTO,
        COALESCE(ordRow.UNIT_NETTO, ordRow.UNIT_LORDO - ordRow.UNIT_IMPOSTA) AS UNIT_NETTO_AUTO,
        COALESCE(ordRow.UNIT_IMPOSTA, ordRow.UNIT_LORDO - ordRow.UNIT_NETTO) AS UNIT_IMPOSTA_AUTO,
        COALESCE(ordRow.TOT_LORDO, ordRow.TOT_NETTO + ordRow.TOT_IMPOSTA) AS TOT_LORDO_AUTO,
        COALESCE(ordRow.TOT_NETTO, ordRow.TOT_LORDO - ordRow.TOT_IMPOSTA) AS TOT_NETTO_AUTO,
        COALESCE(ordRow.TOT_IMPOSTA, ordRow.TOT_LORDO - ordRow.TOT_NETTO) AS TOT_IMPOSTA_AUTO,
        COALESCE(ordRow.SUBTOT_LORDO, ordRow.SUBTOT_NETTO + ordRow.SUBTOT_IMPOSTA) AS SUBTOT_LORDO_AUTO,
        COALESCE(ordRow.SUBTOT_NETTO, ordRow.SUBTOT_LORDO - ordRow.SUBTOT_IMPOSTA) AS SUBTOT_NETTO_AUTO,
        COALESCE(ordRow.SUBTOT_IMPOSTA, ordRow.SUBTOT_LORDO - ordRow.SUBTOT_NETTO) AS SUBTOT_IMPOSTA_AUTO,
        COALESCE(ordRow.DELTA_LORDO, ordRow.DELTA_NETTO + ordRow.DELTA_IMPOSTA) AS DELTA_LORDO_AUTO,
        COALESCE(ordRow.DELTA_NETTO, ordRow.DELTA_LORDO - ordRow.DELTA_IMPOSTA) AS DELTA_NETTO_AUTO,
        COALESCE(ordRow.DELTA_IMPOSTA, ordRow.DELTA_LORDO - ordRow.DELTA_NETTO) AS DELTA_IMPOSTA_AUTO
        FROM ALVERO_E2C_ORDROW ordRow        
            LEFT JOIN IVA iva ON (iva.ID_IVA = ordRow.ID_IVA)
        ) AS ordRow        ");

            // The row table's grant comes only after both the table and its view have been
            // created.
            yield return context.CreateCommand(new FbGrantSql(tablePermissions: new FbTablePermission(FbTablePrivileges.All, table: "ALVERO_E2C_ORDROW")));

            // The row view gets a separate grant, like the order view, because table privileges do
            // not extend to it.
            yield return context.CreateCommand(new FbGrantSql(tablePermissions: new FbTablePermission(FbTablePrivileges.All, table: "QEWH_E2C_ORDROW")));
            
        }

    }
}
