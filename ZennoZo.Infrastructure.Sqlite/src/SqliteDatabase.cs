/*
 * Gives access to one SQLite database file. It opens connections with foreign keys enforced and a
 * busy timeout, brings the schema up to date from an ordered list of SQL scripts, and runs units
 * of work inside one immediate transaction. Code that reads or writes the tables depends on
 * MigrateAsync having created them: it switches the file to WAL, keeps a one-row SchemaVersion
 * table, and applies each pending script with its version bump in a single transaction.
 * InTransactionAsync publishes its connection and transaction through an AsyncLocal that
 * LeaseAsync reads, so code called inside the work reuses that connection. Static helpers turn
 * dates and nullable strings into stored text and back.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// SQLite database with versioned migrations.
///
/// A transaction scope operates on one connection, so a nested write (e.g. audit recordings) must use the
/// OPEN transaction rather than taking a new connection and waiting on the WAL writer lock it already holds.
/// <see cref="LeaseAsync"/> hands out an isolated connection per operation, but while a transaction is open
/// it hands out the transaction's own connection instead.
/// </summary>
public sealed class SqliteDatabase
{
    private readonly string _connectionString;

    /// <summary>
    /// Only computes the path and the connection string; no file or folder is touched until a
    /// connection is opened. Path.GetFullPath throws for a null or empty argument, so a bad path
    /// fails at construction rather than on first use.
    /// </summary>
    public SqliteDatabase(string databasePath)
    {
        // The path is resolved once, against the current directory at construction time. A later
        // change of working directory then cannot point connections at a different file.
        DatabasePath = Path.GetFullPath(databasePath);
        // ReadWriteCreate creates the database file when it is missing. The folder, though, must
        // already exist, which MigrateAsync ensures.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();
    }

    /// <summary>
    /// The absolute form of the constructor's argument. MigrateAsync takes the folder to create
    /// from it, and the connection string holds the same value, so both always name the same file.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// Holds the lease of the transaction open on the current async flow, or null when none is
    /// open. The value is per flow, not per thread or per instance-wide.
    /// </summary>
    private readonly AsyncLocal<SqliteLease?> _ambient = new();

    /// <summary>
    /// Append-only: index i holds the script that raises the schema from version i to version i +
    /// 1. Once applied somewhere, a script is never run again, so changing one would leave existing
    /// databases and new ones with different schemas. Changes go in a new entry at the end. v14,
    /// v19 and v21 rebuild Operations by copy, drop and recreate, because SQLite's ALTER TABLE
    /// cannot change a CHECK constraint. Each rebuild must recreate every index and trigger that
    /// existed on the old table.
    /// </summary>
    private static readonly string[] Migrations =
    {
        // v1 — devices and our own audit trail.
        """
        CREATE TABLE Devices (
            Id          TEXT PRIMARY KEY,
            Name        TEXT NOT NULL,
            Platform    TEXT NOT NULL,
            AppVersion  TEXT NULL,
            TokenHash   TEXT NOT NULL UNIQUE,
            CreatedAt   TEXT NOT NULL,
            LastSeenAt  TEXT NULL,
            LastSeenIp  TEXT NULL,
            RevokedAt   TEXT NULL
        );

        CREATE TABLE AuditEvents (
            Id        INTEGER PRIMARY KEY AUTOINCREMENT,
            At        TEXT NOT NULL,
            Actor     TEXT NOT NULL,
            Action    TEXT NOT NULL,
            DeviceId  TEXT NULL,
            Details   TEXT NULL
        );

        CREATE INDEX IX_AuditEvents_At ON AuditEvents (At);
        """,
        // v2 — cache of 1C reference data, the task aggregate, and immutable scan events.
        """
        CREATE TABLE Products (
            Id                  TEXT PRIMARY KEY,
            OneCId              TEXT NULL UNIQUE,
            Name                TEXT NOT NULL,
            Gtin                TEXT NULL,
            Unit                TEXT NOT NULL,
            MarkingCategory     TEXT NULL,
            VeterinaryCategory  TEXT NULL
        );
        CREATE INDEX IX_Products_Gtin ON Products (Gtin);

        CREATE TABLE Locations (
            Id        TEXT PRIMARY KEY,
            ParentId  TEXT NULL REFERENCES Locations (Id),
            Kind      INTEGER NOT NULL,
            Code      TEXT NOT NULL,
            Name      TEXT NOT NULL,
            OneCId    TEXT NULL UNIQUE,
            IsActive  INTEGER NOT NULL
        );

        -- Task aggregate: queryable columns + full state document. Version guards concurrent writers.
        CREATE TABLE Tasks (
            Id            TEXT PRIMARY KEY,
            SourceId      TEXT NOT NULL UNIQUE,
            Number        TEXT NOT NULL,
            Type          TEXT NOT NULL,
            Status        TEXT NOT NULL,
            DocumentDate  TEXT NULL,
            Version       INTEGER NOT NULL,
            State         TEXT NOT NULL,
            UpdatedAt     TEXT NOT NULL
        );
        CREATE INDEX IX_Tasks_Status ON Tasks (Status);

        -- Append-only. EventId is generated on the phone: the primary key makes replays harmless.
        CREATE TABLE ScanEvents (
            EventId           TEXT PRIMARY KEY,
            TaskId            TEXT NOT NULL REFERENCES Tasks (Id),
            LineNo            INTEGER NULL,
            DeviceId          TEXT NOT NULL,
            WorkerId          TEXT NULL,
            RawPayload        TEXT NOT NULL,
            CodeKind          TEXT NOT NULL,
            ParsedGtin        TEXT NULL,
            Serial            TEXT NULL,
            Sscc              TEXT NULL,
            Quantity          TEXT NOT NULL,
            AcceptedQuantity  TEXT NOT NULL,
            DeviceTimestamp   TEXT NOT NULL,
            AgentTimestamp    TEXT NOT NULL,
            LocationId        TEXT NULL,
            Result            TEXT NOT NULL
        );
        CREATE INDEX IX_ScanEvents_TaskId ON ScanEvents (TaskId);

        CREATE TRIGGER ScanEvents_NoUpdate BEFORE UPDATE ON ScanEvents
        BEGIN SELECT RAISE(ABORT, 'ScanEvents are immutable'); END;
        CREATE TRIGGER ScanEvents_NoDelete BEFORE DELETE ON ScanEvents
        BEGIN SELECT RAISE(ABORT, 'ScanEvents are immutable'); END;
        """,
        // v3 — stock placements + movements (warehouse cells), reservations and put-away tasks.
        """
        -- Stage 4: goods placement.
        ALTER TABLE Locations ADD COLUMN Purpose INTEGER NOT NULL DEFAULT 0;
        CREATE UNIQUE INDEX UX_Locations_Code ON Locations (Code COLLATE NOCASE);

        -- What is physically where. Changed only by applying Movements (see StockLedger).
        CREATE TABLE StockPlacements (
            Id           TEXT PRIMARY KEY,
            StockKey     TEXT NOT NULL UNIQUE,
            ProductId    TEXT NOT NULL,
            LocationId   TEXT NOT NULL REFERENCES Locations (Id),
            State        TEXT NOT NULL,
            Lot          TEXT NULL,
            ExpiryDate   TEXT NULL,
            AggregateId  TEXT NULL,
            MarkedCode   TEXT NULL,
            Quantity     TEXT NOT NULL,
            Reserved     TEXT NOT NULL,
            UpdatedAt    TEXT NOT NULL
        );
        CREATE INDEX IX_StockPlacements_Product ON StockPlacements (ProductId);
        CREATE INDEX IX_StockPlacements_Location ON StockPlacements (LocationId);

        -- Append-only history of every placement change. Id is chosen by the caller: replays are no-ops.
        CREATE TABLE Movements (
            Id                   TEXT PRIMARY KEY,
            Type                 TEXT NOT NULL,
            ProductId            TEXT NOT NULL,
            Quantity             TEXT NOT NULL,
            FromLocationId       TEXT NULL,
            FromState            TEXT NULL,
            ToLocationId         TEXT NULL,
            ToState              TEXT NULL,
            Lot                  TEXT NULL,
            ExpiryDate           TEXT NULL,
            AggregateId          TEXT NULL,
            MarkedCode           TEXT NULL,
            TaskId               TEXT NULL,
            PutAwayTaskId        TEXT NULL,
            ReservationId        TEXT NULL,
            SuggestedLocationId  TEXT NULL,
            DeviceId             TEXT NULL,
            Actor                TEXT NOT NULL,
            Reason               TEXT NULL,
            At                   TEXT NOT NULL
        );
        CREATE INDEX IX_Movements_Product ON Movements (ProductId);
        CREATE INDEX IX_Movements_Task ON Movements (TaskId);
        CREATE TRIGGER Movements_NoUpdate BEFORE UPDATE ON Movements
        BEGIN SELECT RAISE(ABORT, 'Movements are immutable'); END;
        CREATE TRIGGER Movements_NoDelete BEFORE DELETE ON Movements
        BEGIN SELECT RAISE(ABORT, 'Movements are immutable'); END;

        CREATE TABLE Reservations (
            Id           TEXT PRIMARY KEY,
            PlacementId  TEXT NOT NULL REFERENCES StockPlacements (Id),
            TaskId       TEXT NOT NULL,
            Quantity     TEXT NOT NULL,
            Remaining    TEXT NOT NULL,
            Status       TEXT NOT NULL,
            CreatedAt    TEXT NOT NULL,
            ClosedAt     TEXT NULL
        );
        CREATE INDEX IX_Reservations_Placement ON Reservations (PlacementId);

        CREATE TABLE PutAwayTasks (
            Id               TEXT PRIMARY KEY,
            ReceivingTaskId  TEXT NOT NULL UNIQUE REFERENCES Tasks (Id),
            Status           TEXT NOT NULL,
            Version          INTEGER NOT NULL,
            State            TEXT NOT NULL,
            UpdatedAt        TEXT NOT NULL
        );
        """,
        // v4 — individual marked units are individually located and tracked.
        """
        -- Stage 5b: individually marked units tied to their exact location.
        -- Where each marked unit is now (only units still in the warehouse).
        CREATE TABLE MarkedUnits (
            CodeIdentity    TEXT PRIMARY KEY,
            ProductId       TEXT NOT NULL,
            LocationId      TEXT NOT NULL REFERENCES Locations (Id),
            State           TEXT NOT NULL,
            LastMovementId  TEXT NOT NULL REFERENCES Movements (Id),
            UpdatedAt       TEXT NOT NULL
        );
        CREATE INDEX IX_MarkedUnits_Location ON MarkedUnits (LocationId);
        CREATE INDEX IX_MarkedUnits_Product ON MarkedUnits (ProductId);

        -- Which units each movement carried: one movement row per batch, one row here per code.
        CREATE TABLE MovementMarkedUnits (
            MovementId    TEXT NOT NULL REFERENCES Movements (Id),
            CodeIdentity  TEXT NOT NULL,
            PRIMARY KEY (MovementId, CodeIdentity)
        );
        CREATE INDEX IX_MovementMarkedUnits_Code ON MovementMarkedUnits (CodeIdentity);
        CREATE TRIGGER MovementMarkedUnits_NoUpdate BEFORE UPDATE ON MovementMarkedUnits
        BEGIN SELECT RAISE(ABORT, 'Movement history is immutable'); END;
        CREATE TRIGGER MovementMarkedUnits_NoDelete BEFORE DELETE ON MovementMarkedUnits
        BEGIN SELECT RAISE(ABORT, 'Movement history is immutable'); END;
        """,
        // v5 — the OperationRecord journal of external actions.
        """
        CREATE TABLE Operations (
            Id          TEXT PRIMARY KEY,
            TaskId      TEXT NOT NULL REFERENCES Tasks (Id),
            Kind        TEXT NOT NULL,
            ParentId    TEXT NULL REFERENCES Operations (Id),
            Status      TEXT NOT NULL,
            Version     INTEGER NOT NULL,
            State       TEXT NOT NULL,
            CreatedAt   TEXT NOT NULL,
            UpdatedAt   TEXT NOT NULL
        );
        CREATE UNIQUE INDEX UX_Operations_TaskKind ON Operations (TaskId, Kind);
        CREATE INDEX IX_Operations_Status ON Operations (Status);
        CREATE TRIGGER Operations_NoDelete BEFORE DELETE ON Operations
        BEGIN SELECT RAISE(ABORT, 'Operations are kept'); END;

        CREATE TABLE OperationPayloads (
            OperationId     TEXT NOT NULL REFERENCES Operations (Id),
            System          TEXT NOT NULL,
            IdempotencyKey  TEXT NOT NULL,
            Payload         TEXT NOT NULL,
            PayloadSha256   TEXT NOT NULL,
            PRIMARY KEY (OperationId, System)
        );
        CREATE TRIGGER OperationPayloads_NoUpdate BEFORE UPDATE ON OperationPayloads
        BEGIN SELECT RAISE(ABORT, 'An operation payload is immutable'); END;
        CREATE TRIGGER OperationPayloads_NoDelete BEFORE DELETE ON OperationPayloads
        BEGIN SELECT RAISE(ABORT, 'An operation payload is immutable'); END;
        """,
        // v6 — regulatory profiles per product.
        """
        CREATE TABLE RegulatoryProfiles (
            Id                   TEXT PRIMARY KEY,
            ProductId            TEXT NULL REFERENCES Products (Id),
            Gtin                 TEXT NULL,
            ValidFrom            TEXT NULL,
            ValidTo              TEXT NULL,
            Operations           TEXT NULL,
            ChestnyZnakRequired  INTEGER NOT NULL,
            ChestnyZnakGroup     TEXT NULL,
            ChestnyZnakMode      TEXT NOT NULL,
            MercuryRequired      INTEGER NOT NULL,
            EtrnRequired         INTEGER NOT NULL,
            Source               TEXT NOT NULL,
            Note                 TEXT NULL,
            UpdatedAt            TEXT NOT NULL,
            SupersededAt         TEXT NULL,
            CHECK (ProductId IS NOT NULL OR Gtin IS NOT NULL)
        );
        CREATE INDEX IX_RegulatoryProfiles_Product ON RegulatoryProfiles (ProductId);
        CREATE INDEX IX_RegulatoryProfiles_Gtin ON RegulatoryProfiles (Gtin);
        CREATE TRIGGER RegulatoryProfiles_NoDelete BEFORE DELETE ON RegulatoryProfiles
        BEGIN SELECT RAISE(ABORT, 'Regulatory profiles are kept as history'); END;
        """,
        // v7 — shipment order (outbound) documents.
        """
        ALTER TABLE MarkedUnits ADD COLUMN Lot TEXT NULL;
        ALTER TABLE MarkedUnits ADD COLUMN ExpiryDate TEXT NULL;
        ALTER TABLE MarkedUnits ADD COLUMN ProductionDate TEXT NULL;
        ALTER TABLE MarkedUnits ADD COLUMN VehicleId TEXT NULL;
        ALTER TABLE Movements ADD COLUMN VehicleId TEXT NULL;
        ALTER TABLE Movements ADD COLUMN Destination TEXT NULL;
        ALTER TABLE Movements ADD COLUMN ProductionDate TEXT NULL;

        -- Shipment aggregate: queryable columns + full state document. Version guards concurrent writers.
        CREATE TABLE Shipments (
            Id                   TEXT PRIMARY KEY,
            Number               TEXT NOT NULL,
            Status               TEXT NOT NULL,
            VehicleId            TEXT NOT NULL,
            VehiclePlate         TEXT NOT NULL,
            PlannedDate          TEXT NOT NULL,
            ShortShipmentPolicy  TEXT NOT NULL,
            WarehouseLocationId  TEXT NULL,
            StagingLocationId    TEXT NULL REFERENCES Locations (Id),
            Version              INTEGER NOT NULL,
            State                TEXT NOT NULL,
            CreatedAt            TEXT NOT NULL,
            UpdatedAt            TEXT NOT NULL
        );
        CREATE INDEX IX_Shipments_Status ON Shipments (Status);
        CREATE TRIGGER Shipments_NoDelete BEFORE DELETE ON Shipments
        BEGIN SELECT RAISE(ABORT, 'Shipments are kept'); END;

        -- Projections of the state document, rewritten with every save (reporting, order look-ups).
        CREATE TABLE ShipmentStops (
            ShipmentId       TEXT NOT NULL REFERENCES Shipments (Id),
            Sequence         INTEGER NOT NULL,
            DestinationName  TEXT NOT NULL,
            DestinationInn   TEXT NULL,
            Status           TEXT NOT NULL,
            PRIMARY KEY (ShipmentId, Sequence)
        );

        CREATE TABLE ShipmentLines (
            ShipmentId         TEXT NOT NULL REFERENCES Shipments (Id),
            LineNo             INTEGER NOT NULL,
            StopSequence       INTEGER NOT NULL,
            ProductId          TEXT NOT NULL,
            Tracking           TEXT NOT NULL,
            SourceOrderId      TEXT NULL,
            SourceOrderNumber  TEXT NULL,
            SourceLineRef      TEXT NULL,
            Ordered            TEXT NOT NULL,
            Picked             TEXT NOT NULL,
            Loaded             TEXT NOT NULL,
            PRIMARY KEY (ShipmentId, LineNo)
        );
        -- One source order (1C sales document) → N shipments, one per truck / run.
        CREATE INDEX IX_ShipmentLines_Order ON ShipmentLines (SourceOrderId);

        CREATE TABLE ShipmentAllocations (
            ReservationId  TEXT PRIMARY KEY REFERENCES Reservations (Id),
            ShipmentId     TEXT NOT NULL REFERENCES Shipments (Id),
            LineNo         INTEGER NOT NULL,
            PlacementId    TEXT NOT NULL,
            LocationId     TEXT NOT NULL,
            Lot            TEXT NULL,
            ExpiryDate     TEXT NULL,
            Quantity       TEXT NOT NULL,
            Picked         TEXT NOT NULL,
            Released       INTEGER NOT NULL
        );
        CREATE INDEX IX_ShipmentAllocations_Shipment ON ShipmentAllocations (ShipmentId);

        -- Marked codes held by shipments. A code has at most ONE active (allocated, picked or loaded) reservation.
        CREATE TABLE ShipmentCodeReservations (
            ShipmentId     TEXT NOT NULL REFERENCES Shipments (Id),
            CodeIdentity   TEXT NOT NULL,
            StopSequence   INTEGER NOT NULL,
            LineNo         INTEGER NOT NULL,
            ReservationId  TEXT NULL,
            Status         TEXT NOT NULL,
            IsActive       INTEGER NOT NULL,
            UpdatedAt      TEXT NOT NULL,
            PRIMARY KEY (ShipmentId, CodeIdentity)
        );
        CREATE UNIQUE INDEX UX_ShipmentCodeReservations_Active ON ShipmentCodeReservations (CodeIdentity) WHERE IsActive = 1;

        -- Facts frozen at dispatch: the single immutable truth for 1C, Честный ЗНАК, Mercury and ЭТрН.
        CREATE TABLE ShipmentDispatches (
            ShipmentId     TEXT PRIMARY KEY REFERENCES Shipments (Id),
            Number         TEXT NOT NULL,
            VehicleId      TEXT NOT NULL,
            DispatchedAt   TEXT NOT NULL,
            DispatchedBy   TEXT NOT NULL,
            Policy         TEXT NOT NULL,
            Facts          TEXT NOT NULL,
            FactsSha256    TEXT NOT NULL
        );
        CREATE TABLE ShipmentDispatchedLines (
            ShipmentId         TEXT NOT NULL REFERENCES ShipmentDispatches (ShipmentId),
            LineNo             INTEGER NOT NULL,
            StopSequence       INTEGER NOT NULL,
            DestinationName    TEXT NOT NULL,
            DestinationInn     TEXT NULL,
            ProductId          TEXT NOT NULL,
            SourceOrderId      TEXT NULL,
            SourceLineRef      TEXT NULL,
            Ordered            TEXT NOT NULL,
            Shipped            TEXT NOT NULL,
            PRIMARY KEY (ShipmentId, LineNo)
        );
        CREATE TABLE ShipmentDispatchedLots (
            Id          INTEGER PRIMARY KEY AUTOINCREMENT,
            ShipmentId  TEXT NOT NULL REFERENCES ShipmentDispatches (ShipmentId),
            LineNo      INTEGER NOT NULL,
            Lot         TEXT NULL,
            ExpiryDate  TEXT NULL,
            Quantity    TEXT NOT NULL
        );
        CREATE TABLE ShipmentDispatchedUnits (
            ShipmentId      TEXT NOT NULL REFERENCES ShipmentDispatches (ShipmentId),
            CodeIdentity    TEXT NOT NULL,
            StopSequence    INTEGER NOT NULL,
            LineNo          INTEGER NOT NULL,
            Lot             TEXT NULL,
            ExpiryDate      TEXT NULL,
            ProductionDate  TEXT NULL,
            PRIMARY KEY (ShipmentId, CodeIdentity)
        );
        CREATE INDEX IX_ShipmentDispatchedUnits_Code ON ShipmentDispatchedUnits (CodeIdentity);

        CREATE TRIGGER ShipmentDispatches_NoUpdate BEFORE UPDATE ON ShipmentDispatches
        BEGIN SELECT RAISE(ABORT, 'Dispatch facts are immutable'); END;
        CREATE TRIGGER ShipmentDispatches_NoDelete BEFORE DELETE ON ShipmentDispatches
        BEGIN SELECT RAISE(ABORT, 'Dispatch facts are immutable'); END;
        CREATE TRIGGER ShipmentDispatchedLines_NoUpdate BEFORE UPDATE ON ShipmentDispatchedLines
        BEGIN SELECT RAISE(ABORT, 'Dispatch facts are immutable'); END;
        CREATE TRIGGER ShipmentDispatchedLines_NoDelete BEFORE DELETE ON ShipmentDispatchedLines
        BEGIN SELECT RAISE(ABORT, 'Dispatch facts are immutable'); END;
        CREATE TRIGGER ShipmentDispatchedLots_NoUpdate BEFORE UPDATE ON ShipmentDispatchedLots
        BEGIN SELECT RAISE(ABORT, 'Dispatch facts are immutable'); END;
        CREATE TRIGGER ShipmentDispatchedLots_NoDelete BEFORE DELETE ON ShipmentDispatchedLots
        BEGIN SELECT RAISE(ABORT, 'Dispatch facts are immutable'); END;
        CREATE TRIGGER ShipmentDispatchedUnits_NoUpdate BEFORE UPDATE ON ShipmentDispatchedUnits
        BEGIN SELECT RAISE(ABORT, 'Dispatch facts are immutable'); END;
        CREATE TRIGGER ShipmentDispatchedUnits_NoDelete BEFORE DELETE ON ShipmentDispatchedUnits
        BEGIN SELECT RAISE(ABORT, 'Dispatch facts are immutable'); END;
        """,
        // v8 — audit fields on regulatory profiles.
        """
        ALTER TABLE RegulatoryProfiles ADD COLUMN ChangedAt TEXT NULL;
        ALTER TABLE RegulatoryProfiles ADD COLUMN ChangedBy TEXT NULL;
        ALTER TABLE RegulatoryProfiles ADD COLUMN Reason TEXT NULL;
        ALTER TABLE RegulatoryProfiles ADD COLUMN UntilRevoked INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE RegulatoryProfiles ADD COLUMN ReplacesId TEXT NULL;
        ALTER TABLE RegulatoryProfiles ADD COLUMN SupersededBy TEXT NULL;
        ALTER TABLE RegulatoryProfiles ADD COLUMN SupersedeReason TEXT NULL;
        ALTER TABLE RegulatoryProfiles ADD COLUMN Retired INTEGER NOT NULL DEFAULT 0;

        UPDATE RegulatoryProfiles SET ChangedAt = UpdatedAt;
        UPDATE RegulatoryProfiles SET ChangedBy = CASE Source
            WHEN 'Manual' THEN 'неизвестно (до v8)' WHEN 'ChestnyZnak' THEN 'Честный ЗНАК' ELSE '1С' END;
        UPDATE RegulatoryProfiles
           SET Reason = 'Создано до учёта причин (миграция v8)',
               UntilRevoked = CASE WHEN ValidTo IS NULL THEN 1 ELSE 0 END,
               Retired = CASE WHEN SupersededAt IS NULL THEN 0 ELSE 1 END
         WHERE Source = 'Manual';

        CREATE INDEX IX_RegulatoryProfiles_Replaces ON RegulatoryProfiles (ReplacesId);
        CREATE TRIGGER RegulatoryProfiles_StatementImmutable BEFORE UPDATE ON RegulatoryProfiles
        WHEN OLD.ProductId IS NOT NEW.ProductId OR OLD.Gtin IS NOT NEW.Gtin
          OR OLD.ValidFrom IS NOT NEW.ValidFrom OR OLD.ValidTo IS NOT NEW.ValidTo OR OLD.Operations IS NOT NEW.Operations
          OR OLD.ChestnyZnakRequired IS NOT NEW.ChestnyZnakRequired OR OLD.ChestnyZnakGroup IS NOT NEW.ChestnyZnakGroup
          OR OLD.ChestnyZnakMode IS NOT NEW.ChestnyZnakMode OR OLD.MercuryRequired IS NOT NEW.MercuryRequired
          OR OLD.EtrnRequired IS NOT NEW.EtrnRequired OR OLD.Source IS NOT NEW.Source OR OLD.Note IS NOT NEW.Note
          OR OLD.ChangedAt IS NOT NEW.ChangedAt OR OLD.ChangedBy IS NOT NEW.ChangedBy OR OLD.Reason IS NOT NEW.Reason
          OR OLD.UntilRevoked IS NOT NEW.UntilRevoked OR OLD.ReplacesId IS NOT NEW.ReplacesId
          OR (OLD.SupersededAt IS NOT NULL AND OLD.SupersededAt IS NOT NEW.SupersededAt)
        BEGIN SELECT RAISE(ABORT, 'A regulatory profile is kept as history: supersede it, do not overwrite it'); END;

        CREATE TABLE ChestnyZnakProductChecks (
            Gtin                 TEXT PRIMARY KEY,
            CheckedAt            TEXT NULL,
            Found                INTEGER NOT NULL DEFAULT 0,
            ProductName          TEXT NULL,
            ProductGroup         TEXT NULL,
            PackageKind          TEXT NULL,
            ReadyForCirculation  INTEGER NOT NULL DEFAULT 0,
            LastError            TEXT NULL,
            LastErrorAt          TEXT NULL
        );
        """,
        // v9 — two independent dispatch operations on one shipment (1C + Честный ЗНАК).
        """
        ALTER TABLE Operations ADD COLUMN Subject TEXT NOT NULL DEFAULT '';
        DROP INDEX UX_Operations_TaskKind;
        CREATE UNIQUE INDEX UX_Operations_TaskKindSubject ON Operations (TaskId, Kind, Subject);
        """,
        // v10 — the Честный ЗНАК integration setup.
        """
        CREATE TABLE ChestnyZnakSettings (
            Id                     INTEGER PRIMARY KEY CHECK (Id = 1),
            Enabled                INTEGER NULL,
            Environment            TEXT NULL,
            Inn                    TEXT NULL,
            CertificateThumbprint  TEXT NULL,
            SignerMode             TEXT NULL,
            ProductGroups          TEXT NULL,
            UpdatedAt              TEXT NOT NULL,
            UpdatedBy              TEXT NOT NULL
        );
        """,
        // v11 — the regulatory planner.
        """
        CREATE TABLE RegulatoryPlans (
            EventKey        TEXT NOT NULL,
            Revision        INTEGER NOT NULL,
            EventType       TEXT NOT NULL,
            SubjectKind     TEXT NOT NULL,
            SubjectId       TEXT NOT NULL,
            SubjectNumber   TEXT NULL,
            OccurredAt      TEXT NOT NULL,
            RuleSetVersion  TEXT NOT NULL,
            Facts           TEXT NOT NULL,
            Summary         TEXT NOT NULL,
            PlannedAt       TEXT NOT NULL,
            PlannedBy       TEXT NOT NULL,
            PRIMARY KEY (EventKey, Revision)
        );
        CREATE INDEX IX_RegulatoryPlans_Subject ON RegulatoryPlans (SubjectId);
        CREATE INDEX IX_RegulatoryPlans_PlannedAt ON RegulatoryPlans (PlannedAt);
        CREATE TRIGGER RegulatoryPlans_NoUpdate BEFORE UPDATE ON RegulatoryPlans
        BEGIN SELECT RAISE(ABORT, 'A regulatory plan is immutable; re-planning adds a revision'); END;
        CREATE TRIGGER RegulatoryPlans_NoDelete BEFORE DELETE ON RegulatoryPlans
        BEGIN SELECT RAISE(ABORT, 'A regulatory plan is immutable; re-planning adds a revision'); END;

        CREATE TABLE PlannedActions (
            Id           TEXT PRIMARY KEY,
            EventKey     TEXT NOT NULL,
            Revision     INTEGER NOT NULL,
            ActionKey    TEXT NOT NULL,
            System       TEXT NOT NULL,
            Operation    TEXT NOT NULL,
            Outcome      TEXT NOT NULL,
            Title        TEXT NOT NULL,
            Consignment  TEXT NULL,
            ProductGroup TEXT NULL,
            RuleId       TEXT NULL,
            RuleVersion  INTEGER NULL,
            Source       TEXT NULL,
            Lines        TEXT NOT NULL,
            CodeCount    INTEGER NOT NULL,
            Reason       TEXT NOT NULL,
            OperationId  TEXT NULL REFERENCES Operations (Id),
            FOREIGN KEY (EventKey, Revision) REFERENCES RegulatoryPlans (EventKey, Revision),
            UNIQUE (EventKey, Revision, ActionKey)
        );
        CREATE INDEX IX_PlannedActions_Operation ON PlannedActions (OperationId);
        CREATE TRIGGER PlannedActions_NoDelete BEFORE DELETE ON PlannedActions
        BEGIN SELECT RAISE(ABORT, 'A planned action is immutable'); END;
        CREATE TRIGGER PlannedActions_OnlyLinkOnce BEFORE UPDATE ON PlannedActions
        WHEN OLD.OperationId IS NOT NULL
          OR NEW.Id IS NOT OLD.Id OR NEW.EventKey IS NOT OLD.EventKey OR NEW.Revision IS NOT OLD.Revision
          OR NEW.ActionKey IS NOT OLD.ActionKey OR NEW.System IS NOT OLD.System OR NEW.Operation IS NOT OLD.Operation
          OR NEW.Outcome IS NOT OLD.Outcome OR NEW.Title IS NOT OLD.Title OR NEW.Consignment IS NOT OLD.Consignment
          OR NEW.ProductGroup IS NOT OLD.ProductGroup OR NEW.RuleId IS NOT OLD.RuleId OR NEW.RuleVersion IS NOT OLD.RuleVersion
          OR NEW.Source IS NOT OLD.Source OR NEW.Lines IS NOT OLD.Lines OR NEW.CodeCount IS NOT OLD.CodeCount
          OR NEW.Reason IS NOT OLD.Reason
        BEGIN SELECT RAISE(ABORT, 'A planned action is immutable; only its operation can be linked, once'); END;
        """,
        // v12 — ЭТрН contract and state.
        """
        CREATE TABLE EtrnDocuments (
            Id                  TEXT PRIMARY KEY,
            ShipmentId          TEXT NOT NULL,
            StopSequence        INTEGER NOT NULL,
            Number              TEXT NOT NULL,
            ConsigneeName       TEXT NOT NULL,
            ConsigneeInn        TEXT NULL,
            Draft               TEXT NOT NULL,
            DraftSha256         TEXT NOT NULL,
            FactsSha256         TEXT NOT NULL,
            OurRoles            TEXT NOT NULL,
            Provider            TEXT NOT NULL,
            ProviderDocumentId  TEXT NULL,
            Stage               TEXT NOT NULL,
            CancelReason        TEXT NULL,
            NextCheckAt         TEXT NULL,
            Version             INTEGER NOT NULL,
            CreatedAt           TEXT NOT NULL,
            UpdatedAt           TEXT NOT NULL
        );
        -- One live waybill per stop; a cancelled one may be replaced by a new draft.
        CREATE UNIQUE INDEX UX_EtrnDocuments_Stop ON EtrnDocuments (ShipmentId, StopSequence) WHERE Stage <> 'Cancelled';
        CREATE UNIQUE INDEX UX_EtrnDocuments_Provider ON EtrnDocuments (Provider, ProviderDocumentId) WHERE ProviderDocumentId IS NOT NULL;
        CREATE INDEX IX_EtrnDocuments_Stage ON EtrnDocuments (Stage);
        CREATE TRIGGER EtrnDocuments_NoDelete BEFORE DELETE ON EtrnDocuments
        BEGIN SELECT RAISE(ABORT, 'ЭТрН documents are kept'); END;
        CREATE TRIGGER EtrnDocuments_DraftImmutable BEFORE UPDATE ON EtrnDocuments
        WHEN OLD.Draft IS NOT NEW.Draft OR OLD.DraftSha256 IS NOT NEW.DraftSha256 OR OLD.FactsSha256 IS NOT NEW.FactsSha256
          OR OLD.ShipmentId IS NOT NEW.ShipmentId OR OLD.StopSequence IS NOT NEW.StopSequence OR OLD.Number IS NOT NEW.Number
          OR (OLD.ProviderDocumentId IS NOT NULL AND OLD.ProviderDocumentId IS NOT NEW.ProviderDocumentId)
        BEGIN SELECT RAISE(ABORT, 'An ЭТрН draft and its operator id never change'); END;

        CREATE TABLE EtrnTitles (
            DocumentId             TEXT NOT NULL REFERENCES EtrnDocuments (Id),
            Kind                   TEXT NOT NULL,
            Role                   TEXT NOT NULL,
            Origin                 TEXT NOT NULL,
            FileName               TEXT NULL,
            Xml                    BLOB NULL,
            XmlSha256              TEXT NULL,
            Signature              BLOB NULL,
            SignatureSha256        TEXT NULL,
            CertificateThumbprint  TEXT NULL,
            Status                 TEXT NOT NULL,
            ProviderTitleId        TEXT NULL,
            ProviderStatus         TEXT NULL,
            CreatedAt              TEXT NOT NULL,
            SignedAt               TEXT NULL,
            SubmittedAt            TEXT NULL,
            SettledAt              TEXT NULL,
            Attempts               INTEGER NOT NULL,
            NextAttemptAt          TEXT NULL,
            LastError              TEXT NULL,
            PRIMARY KEY (DocumentId, Kind)
        );
        CREATE TRIGGER EtrnTitles_NoDelete BEFORE DELETE ON EtrnTitles
        BEGIN SELECT RAISE(ABORT, 'ЭТрН titles are kept'); END;
        CREATE TRIGGER EtrnTitles_Immutable BEFORE UPDATE ON EtrnTitles
        WHEN OLD.Kind IS NOT NEW.Kind OR OLD.Role IS NOT NEW.Role OR OLD.Origin IS NOT NEW.Origin OR OLD.FileName IS NOT NEW.FileName
          OR OLD.Xml IS NOT NEW.Xml OR OLD.XmlSha256 IS NOT NEW.XmlSha256 OR OLD.CreatedAt IS NOT NEW.CreatedAt
          OR (OLD.Signature IS NOT NULL AND (OLD.Signature IS NOT NEW.Signature OR OLD.SignatureSha256 IS NOT NEW.SignatureSha256
              OR OLD.CertificateThumbprint IS NOT NEW.CertificateThumbprint OR OLD.SignedAt IS NOT NEW.SignedAt))
        BEGIN SELECT RAISE(ABORT, 'A submitted ЭТрН title (XML and signature) never changes'); END;

        CREATE TABLE EtrnEvents (
            DocumentId  TEXT NOT NULL REFERENCES EtrnDocuments (Id),
            Seq         INTEGER NOT NULL,
            At          TEXT NOT NULL,
            Kind        TEXT NOT NULL,
            Title       TEXT NULL,
            Actor       TEXT NOT NULL,
            Detail      TEXT NULL,
            PRIMARY KEY (DocumentId, Seq)
        );
        CREATE TRIGGER EtrnEvents_NoUpdate BEFORE UPDATE ON EtrnEvents
        BEGIN SELECT RAISE(ABORT, 'ЭТрН history is append-only'); END;
        CREATE TRIGGER EtrnEvents_NoDelete BEFORE DELETE ON EtrnEvents
        BEGIN SELECT RAISE(ABORT, 'ЭТрН history is append-only'); END;

        CREATE TABLE EtrnSettings (
            Id         INTEGER PRIMARY KEY CHECK (Id = 1),
            Settings   TEXT NOT NULL,
            UpdatedAt  TEXT NOT NULL,
            UpdatedBy  TEXT NOT NULL
        );
        """,
        // v13 — ЭДО — counterparties, product measures, task suppliers, 1C orders.
        """
        CREATE TABLE Counterparties (
            OneCId             TEXT PRIMARY KEY,
            Name               TEXT NOT NULL,
            Inn                TEXT NULL,
            Kpp                TEXT NULL,
            CountryCode        TEXT NULL,
            Address            TEXT NULL,
            EdoParticipantId   TEXT NULL,
            EtrnParticipantId  TEXT NULL,
            UpdatedAt          TEXT NOT NULL
        );
        CREATE INDEX IX_Counterparties_Inn ON Counterparties (Inn);

        CREATE TABLE ProductMeasures (
            ProductId        TEXT PRIMARY KEY REFERENCES Products (Id),
            UnitWeightKg     TEXT NULL,
            UnitVolumeM3     TEXT NULL,
            UnitsPerPackage  TEXT NULL,
            Source           TEXT NOT NULL,
            UpdatedAt        TEXT NOT NULL
        );

        CREATE TABLE TaskSuppliers (
            TaskId              TEXT PRIMARY KEY REFERENCES Tasks (Id),
            CounterpartyOneCId  TEXT NOT NULL REFERENCES Counterparties (OneCId),
            DocumentNumber      TEXT NULL,
            DocumentDate        TEXT NULL,
            UpdatedAt           TEXT NOT NULL
        );

        CREATE TABLE OneCOrders (
            OneCId          TEXT PRIMARY KEY,
            Number          TEXT NOT NULL,
            Status          TEXT NOT NULL,
            Content         TEXT NOT NULL,
            ContentSha256   TEXT NOT NULL,
            ShipmentId      TEXT NULL,
            ShipmentSha256  TEXT NULL,
            Flag            TEXT NULL,
            FirstSeenAt     TEXT NOT NULL,
            UpdatedAt       TEXT NOT NULL
        );
        CREATE INDEX IX_OneCOrders_Shipment ON OneCOrders (ShipmentId);
        """,
        // v14 — ЭДО operations exist per shipment as well as per task.
        """
        PRAGMA defer_foreign_keys = ON;
        CREATE TABLE Operations_v14 AS SELECT Id, TaskId, Kind, ParentId, Status, Version, State, CreatedAt, UpdatedAt, Subject FROM Operations;
        DROP TABLE Operations;
        CREATE TABLE Operations (
            Id           TEXT PRIMARY KEY,
            TaskId       TEXT NOT NULL,
            Kind         TEXT NOT NULL,
            ParentId     TEXT NULL REFERENCES Operations (Id),
            Status       TEXT NOT NULL,
            Version      INTEGER NOT NULL,
            State        TEXT NOT NULL,
            CreatedAt    TEXT NOT NULL,
            UpdatedAt    TEXT NOT NULL,
            Subject      TEXT NOT NULL DEFAULT '',
            SubjectKind  TEXT NOT NULL DEFAULT 'TASK' CHECK (SubjectKind IN ('TASK', 'SHIPMENT'))
        );
        INSERT INTO Operations (Id, TaskId, Kind, ParentId, Status, Version, State, CreatedAt, UpdatedAt, Subject, SubjectKind)
            SELECT Id, TaskId, Kind, ParentId, Status, Version, State, CreatedAt, UpdatedAt, Subject, 'TASK' FROM Operations_v14;
        DROP TABLE Operations_v14;
        CREATE UNIQUE INDEX UX_Operations_TaskKindSubject ON Operations (TaskId, Kind, Subject);
        CREATE INDEX IX_Operations_Status ON Operations (Status);
        CREATE TRIGGER Operations_NoDelete BEFORE DELETE ON Operations
        BEGIN SELECT RAISE(ABORT, 'Operations are kept'); END;
        CREATE TRIGGER Operations_SubjectExists BEFORE INSERT ON Operations
        WHEN (NEW.SubjectKind = 'TASK' AND NOT EXISTS (SELECT 1 FROM Tasks WHERE Id = NEW.TaskId))
          OR (NEW.SubjectKind = 'SHIPMENT' AND NOT EXISTS (SELECT 1 FROM Shipments WHERE Id = NEW.TaskId))
        BEGIN SELECT RAISE(ABORT, 'FOREIGN KEY constraint failed: the subject of the operation does not exist'); END;
        CREATE TRIGGER Operations_SubjectImmutable BEFORE UPDATE ON Operations
        WHEN NEW.Id IS NOT OLD.Id OR NEW.TaskId IS NOT OLD.TaskId OR NEW.SubjectKind IS NOT OLD.SubjectKind OR NEW.Kind IS NOT OLD.Kind
          OR NEW.Subject IS NOT OLD.Subject OR NEW.ParentId IS NOT OLD.ParentId OR NEW.CreatedAt IS NOT OLD.CreatedAt
        BEGIN SELECT RAISE(ABORT, 'An operation keeps its subject, kind and parent'); END;

        CREATE TABLE EdoDocuments (
            Id               TEXT PRIMARY KEY,
            Provider         TEXT NOT NULL,
            DocflowId        TEXT NOT NULL,
            DocumentId       TEXT NOT NULL,
            FileName         TEXT NOT NULL,
            FileId           TEXT NOT NULL,
            FileDate         TEXT NOT NULL,
            FileTime         TEXT NOT NULL,
            Number           TEXT NOT NULL,
            DocumentDate     TEXT NOT NULL,
            SellerInn        TEXT NULL,
            SellerName       TEXT NOT NULL,
            Xml              BLOB NOT NULL,
            XmlSha256        TEXT NOT NULL,
            SellerSignature  BLOB NULL,
            Document         TEXT NOT NULL,
            ProviderStatus   TEXT NULL,
            ReceivedAt       TEXT NOT NULL,
            TaskId           TEXT NULL REFERENCES Tasks (Id),
            MatchedBy        TEXT NULL,
            MatchedAt        TEXT NULL,
            MatchReason      TEXT NULL,
            UNIQUE (Provider, DocflowId)
        );
        CREATE INDEX IX_EdoDocuments_Task ON EdoDocuments (TaskId);
        CREATE TRIGGER EdoDocuments_NoDelete BEFORE DELETE ON EdoDocuments
        BEGIN SELECT RAISE(ABORT, 'Incoming ЭДО documents are kept'); END;
        CREATE TRIGGER EdoDocuments_AsReceived BEFORE UPDATE ON EdoDocuments
        WHEN NEW.Id IS NOT OLD.Id OR NEW.Provider IS NOT OLD.Provider OR NEW.DocflowId IS NOT OLD.DocflowId OR NEW.DocumentId IS NOT OLD.DocumentId
          OR NEW.FileName IS NOT OLD.FileName OR NEW.FileId IS NOT OLD.FileId OR NEW.Xml IS NOT OLD.Xml OR NEW.XmlSha256 IS NOT OLD.XmlSha256
          OR NEW.SellerSignature IS NOT OLD.SellerSignature OR NEW.Document IS NOT OLD.Document OR NEW.Number IS NOT OLD.Number
          OR NEW.ReceivedAt IS NOT OLD.ReceivedAt
        BEGIN SELECT RAISE(ABORT, 'An incoming ЭДО document is kept exactly as received'); END;

        CREATE TABLE EdoSettings (
            Id         INTEGER PRIMARY KEY CHECK (Id = 1),
            Settings   TEXT NOT NULL,
            UpdatedAt  TEXT NOT NULL,
            UpdatedBy  TEXT NOT NULL
        );
        """,
        // v15 — one ЭТрН group per carrier/consignee run, not a waybill per stop.
        """
        ALTER TABLE EtrnDocuments ADD COLUMN GroupKey TEXT NULL;
        ALTER TABLE EtrnDocuments ADD COLUMN Direction TEXT NOT NULL DEFAULT 'Outgoing';
        ALTER TABLE EtrnDocuments ADD COLUMN ReceiptTaskId TEXT NULL;
        ALTER TABLE EtrnDocuments ADD COLUMN WaybillUid TEXT NULL;
        UPDATE EtrnDocuments SET GroupKey = 's' || StopSequence WHERE GroupKey IS NULL;

        DROP INDEX UX_EtrnDocuments_Stop;
        CREATE UNIQUE INDEX UX_EtrnDocuments_Group ON EtrnDocuments (ShipmentId, GroupKey)
            WHERE Stage <> 'Cancelled' AND Direction = 'Outgoing';
        CREATE INDEX IX_EtrnDocuments_Receipt ON EtrnDocuments (ReceiptTaskId) WHERE ReceiptTaskId IS NOT NULL;

        DROP TRIGGER EtrnDocuments_DraftImmutable;
        CREATE TRIGGER EtrnDocuments_DraftImmutable BEFORE UPDATE ON EtrnDocuments
        WHEN OLD.Draft IS NOT NEW.Draft OR OLD.DraftSha256 IS NOT NEW.DraftSha256 OR OLD.FactsSha256 IS NOT NEW.FactsSha256
          OR OLD.ShipmentId IS NOT NEW.ShipmentId OR OLD.StopSequence IS NOT NEW.StopSequence OR OLD.Number IS NOT NEW.Number
          OR (OLD.GroupKey IS NOT NULL AND OLD.GroupKey IS NOT NEW.GroupKey) OR OLD.Direction IS NOT NEW.Direction
          OR (OLD.ProviderDocumentId IS NOT NULL AND OLD.ProviderDocumentId IS NOT NEW.ProviderDocumentId)
          OR (OLD.ReceiptTaskId IS NOT NULL AND OLD.ReceiptTaskId IS NOT NEW.ReceiptTaskId)
          OR (OLD.WaybillUid IS NOT NULL AND OLD.WaybillUid IS NOT NEW.WaybillUid)
        BEGIN SELECT RAISE(ABORT, 'An ЭТрН draft, its group, operator id, receipt and УИД never change'); END;

        DROP TRIGGER EtrnTitles_Immutable;
        CREATE TRIGGER EtrnTitles_Immutable BEFORE UPDATE ON EtrnTitles
        WHEN OLD.Kind IS NOT NEW.Kind OR OLD.Role IS NOT NEW.Role OR OLD.Origin IS NOT NEW.Origin OR OLD.CreatedAt IS NOT NEW.CreatedAt
          OR (OLD.FileName IS NOT NULL AND OLD.FileName IS NOT NEW.FileName)
          OR (OLD.Xml IS NOT NULL AND (OLD.Xml IS NOT NEW.Xml OR OLD.XmlSha256 IS NOT NEW.XmlSha256))
          OR (OLD.Xml IS NULL AND NEW.Xml IS NOT NULL AND OLD.Origin <> 'Counterparty')
          OR (OLD.Signature IS NOT NULL AND (OLD.Signature IS NOT NEW.Signature OR OLD.SignatureSha256 IS NOT NEW.SignatureSha256
              OR OLD.CertificateThumbprint IS NOT NEW.CertificateThumbprint OR OLD.SignedAt IS NOT NEW.SignedAt))
        BEGIN SELECT RAISE(ABORT, 'A submitted ЭТрН title (XML and signature) never changes'); END;

        CREATE TABLE EtrnActionLinks (
            ActionId    TEXT NOT NULL REFERENCES PlannedActions (Id),
            DocumentId  TEXT NOT NULL REFERENCES EtrnDocuments (Id),
            Title       TEXT NOT NULL,
            LinkedAt    TEXT NOT NULL,
            PRIMARY KEY (ActionId, DocumentId)
        );
        CREATE INDEX IX_EtrnActionLinks_Document ON EtrnActionLinks (DocumentId);
        CREATE TRIGGER EtrnActionLinks_NoUpdate BEFORE UPDATE ON EtrnActionLinks
        BEGIN SELECT RAISE(ABORT, 'A planned ЭТрН action keeps its waybills'); END;
        CREATE TRIGGER EtrnActionLinks_NoDelete BEFORE DELETE ON EtrnActionLinks
        BEGIN SELECT RAISE(ABORT, 'A planned ЭТрН action keeps its waybills'); END;
        """,
        // v16 — rule packs and record-time integrity protection of plans.
        """
        ALTER TABLE RegulatoryPlans ADD COLUMN RulePackSha256 TEXT NULL;
        ALTER TABLE PlannedActions ADD COLUMN RulePackVersion TEXT NULL;
        ALTER TABLE PlannedActions ADD COLUMN RulePackSha256 TEXT NULL;
        CREATE TRIGGER PlannedActions_RulePackImmutable BEFORE UPDATE ON PlannedActions
        WHEN NEW.RulePackVersion IS NOT OLD.RulePackVersion OR NEW.RulePackSha256 IS NOT OLD.RulePackSha256
        BEGIN SELECT RAISE(ABORT, 'A planned action is immutable; only its operation can be linked, once'); END;

        CREATE TABLE RegulatoryRulePacks (
            Version       TEXT PRIMARY KEY,
            RulesSha256   TEXT NOT NULL UNIQUE,
            KeyId         TEXT NOT NULL,
            EffectiveFrom TEXT NOT NULL,
            InstalledAt   TEXT NOT NULL,
            InstalledBy   TEXT NOT NULL,
            PackSha256    TEXT NOT NULL,
            Pack          BLOB NOT NULL
        );
        CREATE TRIGGER RegulatoryRulePacks_NoUpdate BEFORE UPDATE ON RegulatoryRulePacks
        BEGIN SELECT RAISE(ABORT, 'An installed rule pack is kept unchanged for audit'); END;
        CREATE TRIGGER RegulatoryRulePacks_NoDelete BEFORE DELETE ON RegulatoryRulePacks
        BEGIN SELECT RAISE(ABORT, 'An installed rule pack is kept unchanged for audit'); END;

        CREATE TABLE SigningCertificateOwners (
            Thumbprint  TEXT PRIMARY KEY,
            UserSid     TEXT NOT NULL,
            UserName    TEXT NULL,
            Source      TEXT NOT NULL CHECK (Source IN ('learned', 'confirmed')),
            LearnedAt   TEXT NOT NULL,
            ConfirmedAt TEXT NULL,
            ConfirmedBy TEXT NULL
        );
        """,
        // v17 — a shipment remembers which order lines it serves and the order cap cannot be exceeded.
        """
        ALTER TABLE ShipmentLines ADD COLUMN OrderLineKey TEXT NULL;
        ALTER TABLE ShipmentLines ADD COLUMN OrderQuantity TEXT NULL;
        ALTER TABLE ShipmentLines ADD COLUMN Committed TEXT NULL;
        CREATE INDEX IX_ShipmentLines_OrderLine ON ShipmentLines (OrderLineKey) WHERE OrderLineKey IS NOT NULL;

        CREATE TRIGGER ShipmentLines_OrderCap AFTER INSERT ON ShipmentLines
        WHEN NEW.OrderLineKey IS NOT NULL
        BEGIN
            SELECT RAISE(ABORT, 'order.quantity_exceeded')
            WHERE (SELECT SUM(CAST(Committed AS REAL)) FROM ShipmentLines WHERE OrderLineKey = NEW.OrderLineKey)
                > (SELECT MIN(CAST(OrderQuantity AS REAL)) FROM ShipmentLines
                   WHERE OrderLineKey = NEW.OrderLineKey AND OrderQuantity IS NOT NULL
                     -- a cancelled truck's lines commit nothing and state a stale order quantity
                     AND (CAST(Committed AS REAL) > 0 OR rowid = NEW.rowid)) + 0.000001;
        END;
        """,
        // v18 — the Agent setup settings.
        """
        CREATE TABLE AgentSetup (
            Id         INTEGER PRIMARY KEY CHECK (Id = 1),
            Settings   TEXT NOT NULL,
            UpdatedAt  TEXT NOT NULL,
            UpdatedBy  TEXT NOT NULL
        );
        """,
        // v19 — an ЭТрН operation can belong to a stock-decreasing action of its own.
        """
        PRAGMA defer_foreign_keys = ON;
        CREATE TABLE Operations_v19 AS
            SELECT Id, TaskId, Kind, ParentId, Status, Version, State, CreatedAt, UpdatedAt, Subject, SubjectKind FROM Operations;
        DROP TABLE Operations;
        CREATE TABLE Operations (
            Id           TEXT PRIMARY KEY,
            TaskId       TEXT NOT NULL,
            Kind         TEXT NOT NULL,
            ParentId     TEXT NULL REFERENCES Operations (Id),
            Status       TEXT NOT NULL,
            Version      INTEGER NOT NULL,
            State        TEXT NOT NULL,
            CreatedAt    TEXT NOT NULL,
            UpdatedAt    TEXT NOT NULL,
            Subject      TEXT NOT NULL DEFAULT '',
            SubjectKind  TEXT NOT NULL DEFAULT 'TASK' CHECK (SubjectKind IN ('TASK', 'SHIPMENT', 'ETRN_DOCUMENT'))
        );
        INSERT INTO Operations (Id, TaskId, Kind, ParentId, Status, Version, State, CreatedAt, UpdatedAt, Subject, SubjectKind)
            SELECT Id, TaskId, Kind, ParentId, Status, Version, State, CreatedAt, UpdatedAt, Subject, SubjectKind FROM Operations_v19;
        DROP TABLE Operations_v19;
        CREATE UNIQUE INDEX UX_Operations_TaskKindSubject ON Operations (TaskId, Kind, Subject);
        CREATE INDEX IX_Operations_Status ON Operations (Status);
        CREATE TRIGGER Operations_NoDelete BEFORE DELETE ON Operations
        BEGIN SELECT RAISE(ABORT, 'Operations are kept'); END;
        CREATE TRIGGER Operations_SubjectExists BEFORE INSERT ON Operations
        WHEN (NEW.SubjectKind = 'TASK' AND NOT EXISTS (SELECT 1 FROM Tasks WHERE Id = NEW.TaskId))
          OR (NEW.SubjectKind = 'SHIPMENT' AND NOT EXISTS (SELECT 1 FROM Shipments WHERE Id = NEW.TaskId))
          OR (NEW.SubjectKind = 'ETRN_DOCUMENT' AND NOT EXISTS (SELECT 1 FROM EtrnDocuments WHERE Id = NEW.TaskId))
        BEGIN SELECT RAISE(ABORT, 'FOREIGN KEY constraint failed: the subject of the operation does not exist'); END;
        CREATE TRIGGER Operations_SubjectImmutable BEFORE UPDATE ON Operations
        WHEN NEW.Id IS NOT OLD.Id OR NEW.TaskId IS NOT OLD.TaskId OR NEW.SubjectKind IS NOT OLD.SubjectKind OR NEW.Kind IS NOT OLD.Kind
          OR NEW.Subject IS NOT OLD.Subject OR NEW.ParentId IS NOT OLD.ParentId OR NEW.CreatedAt IS NOT OLD.CreatedAt
        BEGIN SELECT RAISE(ABORT, 'An operation keeps its subject, kind and parent'); END;
        """,
        // v20 — the licence store.
        """
        CREATE TABLE Licenses (
            Seq            INTEGER PRIMARY KEY AUTOINCREMENT,
            LicenseId      TEXT NOT NULL,
            KeyId          TEXT NOT NULL,
            DocumentSha256 TEXT NOT NULL UNIQUE,
            Document       BLOB NOT NULL,
            Signature      TEXT NOT NULL,
            FileBytes      BLOB NOT NULL,
            InstalledAt    TEXT NOT NULL,
            InstalledBy    TEXT NOT NULL
        );
        CREATE INDEX IX_Licenses_LicenseId ON Licenses (LicenseId);
        CREATE TRIGGER Licenses_NoUpdate BEFORE UPDATE ON Licenses
        BEGIN SELECT RAISE(ABORT, 'An installed licence is kept unchanged for audit'); END;
        CREATE TRIGGER Licenses_NoDelete BEFORE DELETE ON Licenses
        BEGIN SELECT RAISE(ABORT, 'An installed licence is kept unchanged for audit'); END;

        CREATE TABLE LicenseRuntimeState (
            Id        INTEGER PRIMARY KEY CHECK (Id = 1),
            Protected TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL
        );
        """,
        // v21 — Mercury (VetIS Circulation) — settings, allocations, eVSD, documents, orders.
        """
        CREATE TABLE MercurySettings (
            Id         INTEGER PRIMARY KEY CHECK (Id = 1),
            Settings   TEXT NOT NULL,
            UpdatedAt  TEXT NOT NULL,
            UpdatedBy  TEXT NOT NULL
        );

        CREATE TABLE MercuryStockEntryVersions (
            Seq                    INTEGER PRIMARY KEY AUTOINCREMENT,
            EnterpriseGuid         TEXT NOT NULL,
            StockEntryGuid         TEXT NOT NULL,
            StockEntryUuid         TEXT NOT NULL,
            ProductGuid            TEXT NULL,
            SubProductGuid         TEXT NULL,
            ProductItemGuid        TEXT NULL,
            Quantity               TEXT NOT NULL,
            Unit                   TEXT NOT NULL,
            ProductionDate         TEXT NULL,
            ExpiryDate             TEXT NULL,
            SourceVetDocumentGuid  TEXT NULL,
            SourceVetDocumentUuid  TEXT NULL,
            Status                 TEXT NOT NULL CHECK (Status IN ('ACTIVE', 'SUPERSEDED', 'CONSUMED', 'WITHDRAWN')),
            UpdatedAt              TEXT NOT NULL,
            Data                   TEXT NOT NULL,
            Source                 TEXT NOT NULL,
            RecordedAt             TEXT NOT NULL,
            UNIQUE (StockEntryGuid, StockEntryUuid, Status)
        );
        CREATE INDEX IX_MercuryStockEntryVersions_Guid ON MercuryStockEntryVersions (StockEntryGuid, Seq);
        CREATE TRIGGER MercuryStockEntryVersions_NoUpdate BEFORE UPDATE ON MercuryStockEntryVersions
        BEGIN SELECT RAISE(ABORT, 'Mercury stock-entry versions are kept as reported'); END;
        CREATE TRIGGER MercuryStockEntryVersions_NoDelete BEFORE DELETE ON MercuryStockEntryVersions
        BEGIN SELECT RAISE(ABORT, 'Mercury stock-entry versions are kept as reported'); END;

        CREATE TABLE ZennoZoLots (
            Id              TEXT PRIMARY KEY,
            ProductId       TEXT NOT NULL,
            LotNumber       TEXT NULL,
            ProductionDate  TEXT NULL,
            ExpiryDate      TEXT NULL,
            ReceivedAt      TEXT NOT NULL,
            TaskId          TEXT NULL,
            LineNo          INTEGER NULL,
            Unit            TEXT NULL
        );
        CREATE INDEX IX_ZennoZoLots_Product ON ZennoZoLots (ProductId);
        CREATE TRIGGER ZennoZoLots_NoUpdate BEFORE UPDATE ON ZennoZoLots BEGIN SELECT RAISE(ABORT, 'A lot keeps its identity'); END;
        CREATE TRIGGER ZennoZoLots_NoDelete BEFORE DELETE ON ZennoZoLots BEGIN SELECT RAISE(ABORT, 'A lot keeps its identity'); END;

        CREATE TABLE MercuryLotLinks (
            StockEntryGuid  TEXT PRIMARY KEY,
            LotId           TEXT NOT NULL REFERENCES ZennoZoLots (Id),
            Source          TEXT NOT NULL,
            LinkedAt        TEXT NOT NULL,
            LinkedBy        TEXT NOT NULL
        );
        CREATE TRIGGER MercuryLotLinks_NoUpdate BEFORE UPDATE ON MercuryLotLinks BEGIN SELECT RAISE(ABORT, 'A stock entry stays linked to its lot'); END;
        CREATE TRIGGER MercuryLotLinks_NoDelete BEFORE DELETE ON MercuryLotLinks BEGIN SELECT RAISE(ABORT, 'A stock entry stays linked to its lot'); END;

        CREATE TABLE MercuryIncomingDocuments (
            Id               TEXT PRIMARY KEY,
            VetDocumentUuid  TEXT NOT NULL UNIQUE,
            TaskId           TEXT NULL,
            MatchState       TEXT NOT NULL,
            OperationId      TEXT NULL,
            Data             TEXT NOT NULL,
            ReceivedAt       TEXT NOT NULL,
            UpdatedAt        TEXT NOT NULL
        );
        CREATE INDEX IX_MercuryIncomingDocuments_Task ON MercuryIncomingDocuments (TaskId);
        CREATE TRIGGER MercuryIncomingDocuments_OperationOnce BEFORE UPDATE ON MercuryIncomingDocuments
        WHEN OLD.OperationId IS NOT NULL AND NEW.OperationId IS NOT OLD.OperationId
        BEGIN SELECT RAISE(ABORT, 'An incoming eVSD keeps the operation that extinguishes it'); END;
        CREATE TRIGGER MercuryIncomingDocuments_NoDelete BEFORE DELETE ON MercuryIncomingDocuments BEGIN SELECT RAISE(ABORT, 'Incoming eVSD are kept'); END;

        CREATE TABLE MercuryAllocations (
            Id              TEXT PRIMARY KEY,
            SubjectId       TEXT NOT NULL,
            Consignment     TEXT NOT NULL,
            LineNo          INTEGER NOT NULL,
            ProductId       TEXT NOT NULL,
            LotId           TEXT NOT NULL REFERENCES ZennoZoLots (Id),
            StockEntryGuid  TEXT NOT NULL,
            StockEntryUuid  TEXT NOT NULL,
            Quantity        TEXT NOT NULL,
            Unit            TEXT NOT NULL,
            Policy          TEXT NOT NULL CHECK (Policy IN ('FEFO', 'FIFO', 'MANUAL')),
            AllocatedAt     TEXT NOT NULL,
            AllocatedBy     TEXT NOT NULL,
            ExpiryDate      TEXT NULL,
            OperationId     TEXT NULL
        );
        CREATE INDEX IX_MercuryAllocations_Subject ON MercuryAllocations (SubjectId, Consignment);
        CREATE INDEX IX_MercuryAllocations_Entry ON MercuryAllocations (StockEntryGuid, StockEntryUuid);
        CREATE TRIGGER MercuryAllocations_Frozen BEFORE UPDATE ON MercuryAllocations
        WHEN OLD.OperationId IS NOT NULL OR NEW.Id IS NOT OLD.Id OR NEW.SubjectId IS NOT OLD.SubjectId OR NEW.Consignment IS NOT OLD.Consignment
          OR NEW.LineNo IS NOT OLD.LineNo OR NEW.LotId IS NOT OLD.LotId OR NEW.StockEntryGuid IS NOT OLD.StockEntryGuid
          OR NEW.StockEntryUuid IS NOT OLD.StockEntryUuid OR NEW.Quantity IS NOT OLD.Quantity OR NEW.Policy IS NOT OLD.Policy
        BEGIN SELECT RAISE(ABORT, 'An allocation is recorded once; only its operation is linked, once'); END;
        CREATE TRIGGER MercuryAllocations_NoDeleteFrozen BEFORE DELETE ON MercuryAllocations WHEN OLD.OperationId IS NOT NULL
        BEGIN SELECT RAISE(ABORT, 'An allocation already sent to Mercury is kept'); END;

        CREATE TABLE MercuryOutboundPlans (
            ShipmentId       TEXT NOT NULL,
            Consignment      TEXT NOT NULL,
            State            TEXT NOT NULL,
            Note             TEXT NOT NULL,
            Policy           TEXT NULL,
            TransactionType  TEXT NULL,
            OperationId      TEXT NULL,
            UpdatedAt        TEXT NOT NULL,
            PRIMARY KEY (ShipmentId, Consignment)
        );

        CREATE TABLE MercuryOutgoingDocuments (
            Uuid                  TEXT PRIMARY KEY,
            SubjectId             TEXT NOT NULL,
            Consignment           TEXT NOT NULL,
            OperationId           TEXT NOT NULL,
            ApplicationId         TEXT NULL,
            Number                TEXT NULL,
            SourceStockEntryGuid  TEXT NULL,
            Volume                TEXT NOT NULL,
            Unit                  TEXT NOT NULL,
            Status                TEXT NOT NULL,
            RecordedAt            TEXT NOT NULL
        );
        CREATE INDEX IX_MercuryOutgoingDocuments_Subject ON MercuryOutgoingDocuments (SubjectId);
        CREATE TRIGGER MercuryOutgoingDocuments_NoUpdate BEFORE UPDATE ON MercuryOutgoingDocuments BEGIN SELECT RAISE(ABORT, 'Issued eVSD are kept'); END;
        CREATE TRIGGER MercuryOutgoingDocuments_NoDelete BEFORE DELETE ON MercuryOutgoingDocuments BEGIN SELECT RAISE(ABORT, 'Issued eVSD are kept'); END;

        CREATE TABLE MercuryDispositions (
            Id              TEXT PRIMARY KEY,
            Kind            TEXT NOT NULL CHECK (Kind IN ('RETAIL_SALE', 'DISPOSAL', 'LOSS')),
            ProductId       TEXT NOT NULL,
            ProductName     TEXT NOT NULL,
            Quantity        TEXT NOT NULL,
            Unit            TEXT NOT NULL,
            Reason          TEXT NOT NULL,
            LotId           TEXT NULL,
            StockEntryGuid  TEXT NULL,
            OccurredAt      TEXT NOT NULL,
            CreatedBy       TEXT NOT NULL,
            CreatedAt       TEXT NOT NULL
        );
        CREATE TRIGGER MercuryDispositions_NoUpdate BEFORE UPDATE ON MercuryDispositions BEGIN SELECT RAISE(ABORT, 'A disposition is kept as recorded'); END;
        CREATE TRIGGER MercuryDispositions_NoDelete BEFORE DELETE ON MercuryDispositions BEGIN SELECT RAISE(ABORT, 'A disposition is kept as recorded'); END;

        CREATE TABLE MercuryApplications (
            Seq            INTEGER PRIMARY KEY AUTOINCREMENT,
            ApplicationId  TEXT NOT NULL,
            OperationId    TEXT NOT NULL,
            Kind           TEXT NOT NULL,
            Status         TEXT NOT NULL,
            Result         TEXT NULL,
            Errors         TEXT NULL,
            RecordedAt     TEXT NOT NULL
        );
        CREATE INDEX IX_MercuryApplications_Operation ON MercuryApplications (OperationId);
        CREATE TRIGGER MercuryApplications_NoUpdate BEFORE UPDATE ON MercuryApplications BEGIN SELECT RAISE(ABORT, 'Mercury answers are kept as received'); END;
        CREATE TRIGGER MercuryApplications_NoDelete BEFORE DELETE ON MercuryApplications BEGIN SELECT RAISE(ABORT, 'Mercury answers are kept as received'); END;

        CREATE TABLE MercuryProducts (
            ProductId        TEXT PRIMARY KEY,
            ProductGuid      TEXT NULL,
            SubProductGuid   TEXT NULL,
            ProductItemGuid  TEXT NULL,
            VolumePerUnit    TEXT NULL,
            Source           TEXT NOT NULL,
            UpdatedAt        TEXT NOT NULL
        );

        CREATE TABLE MercuryReconciliations (
            Id     TEXT PRIMARY KEY,
            At     TEXT NOT NULL,
            By     TEXT NOT NULL,
            Error  TEXT NULL,
            Items  TEXT NOT NULL
        );
        CREATE TRIGGER MercuryReconciliations_NoUpdate BEFORE UPDATE ON MercuryReconciliations BEGIN SELECT RAISE(ABORT, 'A reconciliation is kept as run'); END;

        PRAGMA defer_foreign_keys = ON;
        CREATE TABLE Operations_v21 AS
            SELECT Id, TaskId, Kind, ParentId, Status, Version, State, CreatedAt, UpdatedAt, Subject, SubjectKind FROM Operations;
        DROP TABLE Operations;
        CREATE TABLE Operations (
            Id           TEXT PRIMARY KEY,
            TaskId       TEXT NOT NULL,
            Kind         TEXT NOT NULL,
            ParentId     TEXT NULL REFERENCES Operations (Id),
            Status       TEXT NOT NULL,
            Version      INTEGER NOT NULL,
            State        TEXT NOT NULL,
            CreatedAt    TEXT NOT NULL,
            UpdatedAt    TEXT NOT NULL,
            Subject      TEXT NOT NULL DEFAULT '',
            SubjectKind  TEXT NOT NULL DEFAULT 'TASK' CHECK (SubjectKind IN ('TASK', 'SHIPMENT', 'ETRN_DOCUMENT', 'MERCURY_DISPOSITION'))
        );
        INSERT INTO Operations (Id, TaskId, Kind, ParentId, Status, Version, State, CreatedAt, UpdatedAt, Subject, SubjectKind)
            SELECT Id, TaskId, Kind, ParentId, Status, Version, State, CreatedAt, UpdatedAt, Subject, SubjectKind FROM Operations_v21;
        DROP TABLE Operations_v21;
        CREATE UNIQUE INDEX UX_Operations_TaskKindSubject ON Operations (TaskId, Kind, Subject);
        CREATE INDEX IX_Operations_Status ON Operations (Status);
        CREATE TRIGGER Operations_NoDelete BEFORE DELETE ON Operations
        BEGIN SELECT RAISE(ABORT, 'Operations are kept'); END;
        CREATE TRIGGER Operations_SubjectExists BEFORE INSERT ON Operations
        WHEN (NEW.SubjectKind = 'TASK' AND NOT EXISTS (SELECT 1 FROM Tasks WHERE Id = NEW.TaskId))
          OR (NEW.SubjectKind = 'SHIPMENT' AND NOT EXISTS (SELECT 1 FROM Shipments WHERE Id = NEW.TaskId))
          OR (NEW.SubjectKind = 'ETRN_DOCUMENT' AND NOT EXISTS (SELECT 1 FROM EtrnDocuments WHERE Id = NEW.TaskId))
          OR (NEW.SubjectKind = 'MERCURY_DISPOSITION' AND NOT EXISTS (SELECT 1 FROM MercuryDispositions WHERE Id = NEW.TaskId))
        BEGIN SELECT RAISE(ABORT, 'FOREIGN KEY constraint failed: the subject of the operation does not exist'); END;
        CREATE TRIGGER Operations_SubjectImmutable BEFORE UPDATE ON Operations
        WHEN NEW.Id IS NOT OLD.Id OR NEW.TaskId IS NOT OLD.TaskId OR NEW.SubjectKind IS NOT OLD.SubjectKind OR NEW.Kind IS NOT OLD.Kind
          OR NEW.Subject IS NOT OLD.Subject OR NEW.ParentId IS NOT OLD.ParentId OR NEW.CreatedAt IS NOT OLD.CreatedAt
        BEGIN SELECT RAISE(ABORT, 'An operation keeps its subject, kind and parent'); END;
        """,
        // v22 — the Честный ЗНАК environment URL on its own.
        """
        ALTER TABLE ChestnyZnakSettings ADD COLUMN BaseUrl TEXT NULL;
        """,
        // v23 — history of the licensed modules and the held-back operations.
        """
        CREATE TABLE LicenseModulePeriods (
            Module    TEXT NOT NULL,
            Licensed  INTEGER NOT NULL CHECK (Licensed IN (0, 1)),
            FromAt    TEXT NOT NULL,
            UntilAt   TEXT NULL,
            PRIMARY KEY (Module, FromAt)
        );
        CREATE TRIGGER LicenseModulePeriods_Kept BEFORE DELETE ON LicenseModulePeriods
        BEGIN SELECT RAISE(ABORT, 'Licence periods are kept'); END;
        CREATE TRIGGER LicenseModulePeriods_CloseOnly BEFORE UPDATE ON LicenseModulePeriods
        WHEN OLD.UntilAt IS NOT NULL OR NEW.UntilAt IS NULL OR NEW.Module IS NOT OLD.Module OR NEW.Licensed IS NOT OLD.Licensed
          OR NEW.FromAt IS NOT OLD.FromAt
        BEGIN SELECT RAISE(ABORT, 'A licence period is only ever closed'); END;

        CREATE TABLE LicenseBacklog (
            OperationId    TEXT PRIMARY KEY,
            Module         TEXT NOT NULL,
            Reason         TEXT NOT NULL CHECK (Reason IN ('PLANNED_UNLICENSED', 'EVENT_UNLICENSED', 'HELD_UNLICENSED')),
            EventAt        TEXT NOT NULL,
            HeldAt         TEXT NOT NULL,
            Status         TEXT NOT NULL DEFAULT 'HELD' CHECK (Status IN ('HELD', 'RELEASED', 'DISMISSED')),
            DecidedAt      TEXT NULL,
            DecidedBy      TEXT NULL,
            DecisionReason TEXT NULL,
            CHECK ((Status = 'HELD' AND DecidedAt IS NULL) OR (Status <> 'HELD' AND DecidedAt IS NOT NULL AND DecidedBy IS NOT NULL
                AND length(trim(DecisionReason)) > 0))
        );
        CREATE INDEX LicenseBacklog_ModuleStatus ON LicenseBacklog (Module, Status);
        CREATE TRIGGER LicenseBacklog_Kept BEFORE DELETE ON LicenseBacklog
        BEGIN SELECT RAISE(ABORT, 'The licence backlog is kept'); END;
        CREATE TRIGGER LicenseBacklog_DecideOnce BEFORE UPDATE ON LicenseBacklog
        WHEN OLD.Status <> 'HELD' OR NEW.OperationId IS NOT OLD.OperationId OR NEW.Module IS NOT OLD.Module OR NEW.Reason IS NOT OLD.Reason
          OR NEW.EventAt IS NOT OLD.EventAt OR NEW.HeldAt IS NOT OLD.HeldAt
        BEGIN SELECT RAISE(ABORT, 'A backlog decision is final'); END;
        """,
        // v24 — the Mercury pre-dispatch snapshot is frozen and kept per revision.
        """
        CREATE TABLE MercuryShipmentSnapshots (
            ShipmentId     TEXT NOT NULL REFERENCES Shipments (Id),
            Revision       INTEGER NOT NULL CHECK (Revision >= 1),
            Facts          TEXT NOT NULL,
            FactsSha256    TEXT NOT NULL,
            FrozenAt       TEXT NOT NULL,
            FrozenBy       TEXT NOT NULL,
            DiscardedAt    TEXT NULL,
            DiscardedBy    TEXT NULL,
            DiscardKind    TEXT NULL CHECK (DiscardKind IS NULL OR DiscardKind IN ('CHANGED', 'REBUILT', 'ANNULLED')),
            DiscardReason  TEXT NULL,
            PRIMARY KEY (ShipmentId, Revision)
        );
        CREATE UNIQUE INDEX UX_MercuryShipmentSnapshots_Current ON MercuryShipmentSnapshots (ShipmentId) WHERE DiscardedAt IS NULL;
        CREATE TRIGGER MercuryShipmentSnapshots_Frozen BEFORE UPDATE ON MercuryShipmentSnapshots
        WHEN OLD.DiscardedAt IS NOT NULL OR NEW.DiscardedAt IS NULL OR NEW.DiscardKind IS NULL OR NEW.ShipmentId IS NOT OLD.ShipmentId
          OR NEW.Revision IS NOT OLD.Revision OR NEW.Facts IS NOT OLD.Facts OR NEW.FactsSha256 IS NOT OLD.FactsSha256
          OR NEW.FrozenAt IS NOT OLD.FrozenAt OR NEW.FrozenBy IS NOT OLD.FrozenBy
        BEGIN SELECT RAISE(ABORT, 'A Mercury pre-dispatch snapshot is frozen: it is only discarded, once'); END;
        CREATE TRIGGER MercuryShipmentSnapshots_NoDelete BEFORE DELETE ON MercuryShipmentSnapshots
        BEGIN SELECT RAISE(ABORT, 'Mercury pre-dispatch snapshots are kept'); END;
        """,
    };

    /// <summary>
    /// The schema version a fully migrated database records equals the number of scripts. Appending
    /// a migration therefore raises it by one.
    /// </summary>
    public static int LatestSchemaVersion => Migrations.Length;

    /// <summary>Every migration, in order. Nothing here may ever be edited.</summary>
    public static IReadOnlyList<string> MigrationScripts => Migrations;

    /// <summary>The recorded schema version, or 0 when no migration has run.</summary>
    public async Task<long> ReadSchemaVersionAsync(CancellationToken ct = default)
    {
        // A separate connection is used so the read does not depend on, or join, any ambient
        // transaction.
        await using var connection = await OpenAsync(ct);
        // One command object serves both queries in this method. Its text is replaced rather than
        // a second command being created, and it is disposed when the method returns, on either
        // return path.
        await using var command = connection.CreateCommand();
        // sqlite_master lists every schema object. Filtering on type = 'table' ignores any index
        // or trigger that might share the name. The comparison uses SQLite's default binary
        // collation, so it matches exactly the spelling SchemaVersion that MigrateAsync creates.
        // ExecuteScalarAsync gives the first column of the first row, or null when no row matches.
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'SchemaVersion';";
        // A database that has never been migrated has no SchemaVersion table. Selecting from it
        // would throw, so the table's existence is checked first and 0 is reported. Nothing is
        // created here.
        if (await command.ExecuteScalarAsync(ct) is null)
        {
            // Callers can compare this value with LatestSchemaVersion to tell whether MigrateAsync
            // still has work to do. For example, 0 against 24 means every script is pending, and
            // 24 against 24 means none is.
            return 0;
        }
        // Reached only when the table exists. SQLite returns an INTEGER column as long, which the
        // pattern match below depends on. A value of any other CLR type, such as text, would come
        // back as 0 as well.
        command.CommandText = "SELECT Version FROM SchemaVersion;";
        // An empty table gives a null scalar, which also maps to 0.
        return (await command.ExecuteScalarAsync(ct)) is long version ? version : 0;
    }

    public async Task<SqliteConnection> OpenAsync(CancellationToken ct = default)
    {
        // A new connection object is created on every call, so two callers never share one through
        // this method.
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct);
        await using var pragma = connection.CreateCommand();
        // foreign_keys is a per-connection setting and off by default in SQLite, so every
        // connection must enable it. Without it, the REFERENCES clauses in the schema are not
        // enforced. busy_timeout makes a locked database wait up to 5000 ms before failing with
        // SQLITE_BUSY, instead of failing immediately.
        pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000;";
        // Both settings are in force before the connection leaves this method. So any command the
        // caller runs, including a migration script or work inside InTransactionAsync, is checked
        // against REFERENCES clauses and waits on a locked file. SQLite ignores a change to
        // foreign_keys while a transaction is open, so it must be set here, before any transaction
        // begins. For the same reason the rebuild scripts use defer_foreign_keys rather than
        // switching foreign keys off.
        await pragma.ExecuteNonQueryAsync(ct);
        return connection;
    }

    /// <summary>
    /// Connection to use for one unit of work: the open transaction's own connection when one is active
    /// on this async flow, otherwise a fresh pooled connection owned by the lease.
    /// </summary>
    public async Task<SqliteLease> LeaseAsync(CancellationToken ct = default)
    {
        // The value is read per async flow. Parallel callers outside any transaction each get
        // their own connection.
        var ambient = _ambient.Value;
        // While a transaction is active on this flow, no new connection is opened. The lease hands
        // out the transaction's own connection, so commands run inside the open transaction.
        // Otherwise the lease receives a fresh connection and owns it (true), as the summary above
        // describes.
        return ambient is not null ? ambient.Borrow() : new SqliteLease(await OpenAsync(ct), null, true);
    }

    /// <summary>
    /// Can run on every start. On a database already at LatestSchemaVersion it reapplies WAL mode,
    /// finds the table and its row already present, and applies no script. On a new file it creates
    /// the folder, the file and SchemaVersion with row 0, then runs every script from index 0. It
    /// uses its own connection and does not look at the ambient lease, so it does not join a
    /// transaction opened by InTransactionAsync.
    /// </summary>
    public async Task MigrateAsync(CancellationToken ct = default)
    {
        // DatabasePath is already a full path, so GetDirectoryName does not return null for it.
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        // This one connection carries every step below in sequence, so each per-step transaction
        // begins only after the previous one has committed. It is disposed when the method ends,
        // whether after success or on any exception.
        await using var connection = await OpenAsync(ct);

        // This first batch runs outside any explicit transaction. SQLite cannot change
        // journal_mode while a transaction is open.
        await using (var command = connection.CreateCommand())
        {
            // WAL persists in the database file; set it once up front so a failed migration below cannot
            // undo it. Schema tracking runs in the same transaction as the migration it records — otherwise
            // a crash between the two leaves the DDL applied while the version did not advance, and the
            // next start replays a CREATE TABLE.
            command.CommandText = """
                PRAGMA journal_mode = WAL;
                CREATE TABLE IF NOT EXISTS SchemaVersion (Version INTEGER NOT NULL);
                INSERT INTO SchemaVersion (Version)
                    SELECT 0 WHERE NOT EXISTS (SELECT 1 FROM SchemaVersion);
                """;
            await command.ExecuteNonQueryAsync(ct);
        }

        // This command is scoped to the block, so it is disposed only after the whole migration
        // loop has run. The loop creates its own commands for each step.
        await using (var command = connection.CreateCommand())
        {
            // Read once, before the loop. From then on the loop tracks progress in its own counter
            // instead of re-reading the table after each commit.
            command.CommandText = "SELECT Version FROM SchemaVersion;";
            // The INSERT ... WHERE NOT EXISTS above guarantees exactly one row, so the scalar is
            // never null here. SQLite returns its INTEGER as long.
            var current = (long)(await command.ExecuteScalarAsync(ct))!;
            // A database written by a later build may contain tables, triggers or constraints this
            // build does not know. Starting against it is refused rather than risking writes those
            // rules would reject.
            if (current > Migrations.Length)
            {
                // Thrown before any script runs, so a newer database keeps its schema and recorded
                // version. The IF NOT EXISTS table creation and the guarded INSERT above change
                // nothing on a file that already has a SchemaVersion row. An equal version passes
                // this check, and the loop below then runs zero times.
                throw new InvalidOperationException(
                    $"Database schema version {current} is newer than this Agent supports ({Migrations.Length}). " +
                    "Refusing to start — upgrade the Agent.");
            }
            // Each pending migration gets its own transaction, so a failure rolls back only that
            // step. The versions already recorded stay, and the next start resumes there.
            // Migrations[i] produces schema version i + 1. For example, with 24 scripts and a
            // recorded version of 3, the loop applies indexes 3 through 23 and leaves Version at
            // 24.
            for (var version = (int)current; version < Migrations.Length; version++)
            {
                await using var tx = await connection.BeginTransactionAsync(ct);

                // Each step gets a new command, disposed with its iteration and bound to the
                // step's transaction on the line below.
                await using var apply = connection.CreateCommand();
                // BeginTransactionAsync returns the base DbTransaction type. Microsoft.Data.Sqlite
                // requires the command's Transaction to be the connection's active
                // SqliteTransaction.
                apply.Transaction = (SqliteTransaction)tx;
                // The loop variable is both the zero-based index and the version the database
                // stands at before this step. For example, at version 13 this selects the script
                // commented v14, which rebuilds Operations.
                apply.CommandText = Migrations[version];
                // A single ExecuteNonQuery runs every statement in the script in order. If any
                // statement fails, the whole step is abandoned when the transaction is disposed
                // without a commit.
                await apply.ExecuteNonQueryAsync(ct);

                // A second command writes the version only after every statement of the script has
                // run, so a script that fails partway never reaches the bump.
                await using var bump = connection.CreateCommand();
                bump.Transaction = (SqliteTransaction)tx;
                // The setup batch left exactly one row, so this UPDATE, with no WHERE clause,
                // rewrites that single row. The table holds only the latest version, not a history
                // of steps.
                bump.CommandText = "UPDATE SchemaVersion SET Version = $v;";
                // The script at index version has just been applied, so the schema now stands at
                // version + 1.
                bump.Parameters.AddWithValue("$v", version + 1);
                // If either this command or the script throws, control leaves the loop before
                // CommitAsync, and disposing the transaction abandons both changes together.
                await bump.ExecuteNonQueryAsync(ct);

                // After this commit the step is durable. If a later step fails or the process
                // stops, the next MigrateAsync reads this version and resumes at the following
                // index. For example, from version 3 the scripts at indexes 3 and 4 commit and the
                // one at index 5 throws; SchemaVersion then holds 5, and the next start begins
                // with Migrations[5].
                await tx.CommitAsync(ct);
            }
        }
    }

    /// <summary>Runs a unit of work inside one transaction; re-entrant calls reuse the open transaction.</summary>
    public async Task<T> InTransactionAsync<T>(Func<Task<T>> work, CancellationToken ct = default)
    {
        // A nested call joins the outer transaction. It neither commits nor opens a second
        // connection, so it cannot block on the write lock its own flow already holds. If the
        // nested work throws, the outer call sees the exception and never commits, so the nested
        // writes roll back with everything else.
        if (_ambient.Value is not null)
        {
            // No connection, transaction or commit is created on this path. The result of work
            // goes straight back to the outer work, which decides, by returning or throwing,
            // whether everything is committed. The ct given to this nested call is not used on
            // this path.
            return await work();
        }
        // Opened directly rather than through LeaseAsync, because no ambient lease exists on this
        // path and this method must own the connection so it can dispose it afterwards. With the
        // two await using declarations, the transaction is disposed before the connection.
        await using var connection = await OpenAsync(ct);
        // deferred: false begins an IMMEDIATE transaction, which takes the write lock at the
        // start. A deferred transaction that first reads and then writes can fail with SQLITE_BUSY
        // when it tries to upgrade. Taking the lock up front makes it wait under busy_timeout
        // instead.
        await using var transaction = connection.BeginTransaction(deferred: false);
        // Setting an AsyncLocal inside this async method flows the value down into work() and
        // everything it awaits, but not back out to the caller. Concurrent callers on other flows
        // therefore never see this transaction. false marks the lease as not owning the
        // connection: the await using declarations above dispose it.
        _ambient.Value = new SqliteLease(connection, transaction, false);
        // The try begins right after the ambient lease is set, so the finally below clears it on
        // every exit from this point, including a commit that is cancelled or fails.
        try
        {
            // While work runs, every LeaseAsync on this flow hands out this connection and
            // transaction, and nested InTransactionAsync calls take the early return above. So all
            // the writes of the unit land in one transaction. If work throws, the exception
            // propagates from here unchanged and CommitAsync is never called.
            var result = await work();
            // Commit happens only after work() completes without throwing. The result is returned
            // only once it is durable.
            await transaction.CommitAsync(ct);
            // Before the caller resumes, the finally clears the ambient value, and the await using
            // declarations dispose the committed transaction and then the connection.
            return result;
        }
        finally
        {
            // The ambient lease is cleared whether work() succeeded or threw. If it were left set,
            // later code on this flow would reuse a connection about to be disposed. When the
            // commit was not reached, disposing the transaction rolls it back.
            _ambient.Value = null;
        }
    }

    /// <summary>
    /// The value-less overload runs through the generic one, so nesting and commit behave
    /// identically. The true it returns is discarded.
    /// </summary>
    public Task InTransactionAsync(Func<Task> work, CancellationToken ct = default)
        => InTransactionAsync(async () =>
        {
            // An exception from work propagates through the generic overload, which then skips the
            // commit exactly as it would for a value-returning unit of work.
            await work();
            return true;
        }, ct);

    // --- ISO-8601 helpers: the phone's device timestamp is data, not int64 — keep it as text. ---

    internal static string ToDb(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null value is stored as DBNull.Value because ADO.NET parameters do not accept a CLR null.
    /// A present value is stored as UTC round-trip text.
    /// </summary>
    internal static object ToDb(DateTimeOffset? value) => value.HasValue ? ToDb(value.Value) : DBNull.Value;

    /// <summary>
    /// A null string becomes SQL NULL rather than an empty string. Reading it back through
    /// ReadString returns null again.
    /// </summary>
    internal static object ToDb(string? value) => value ?? (object)DBNull.Value;

    /// <summary>
    /// RoundtripKind keeps the offset written in the text. Values stored by ToDb are UTC "O"
    /// strings, so they read back with a zero offset and the full fractional seconds. SQL NULL
    /// reads back as null.
    /// </summary>
    internal static DateTimeOffset? ReadDate(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal)
            ? null
            : DateTimeOffset.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// SQL NULL reads as null. Any other value must be stored as text, or GetString will convert or
    /// fail.
    /// </summary>
    internal static string? ReadString(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
}
