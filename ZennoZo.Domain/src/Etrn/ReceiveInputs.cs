using System;
using System.Collections.Generic;

namespace ZennoZo.Domain.Etrn;

/// <summary>
/// Состояние ЭТрН-документа: одна строка в <c>etrn_documents</c>. Для входящей приёмки она связана с
/// <c>receiving_tasks</c> через <see cref="ReceiptTaskId"/>. Стадии задаёт stage-машина
/// <see cref="EtrnDocumentStage"/>.
/// </summary>
public sealed record EtrnDocumentState(
    Guid Id,
    string DraftJson,                        // canonical draft JSON; for receive-ws — сериализованный
                                             // ReceiveEtrnDraft (envelope + ebxml + DocumentListResponse)
    string DraftSha256,
    IReadOnlyList<EtrnRole> OurRoles,
    string Provider,                         // активный транспорт (Setting.ActiveTransport)
    string? ProviderDocumentId,              // = documentListResponse.portalId
    EtrnDocumentStage Stage,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? CancelReason,
    DateTimeOffset? NextCheckAt,
    int Version,
    EtrnDirection Direction = EtrnDirection.Outgoing,
    Guid? ReceiptTaskId = null,
    string? WaybillUid = null);               // ebXML Documents UID (= ETRN idWaybill); НЕ ProviderDocumentId

/// <summary>
/// Файлы титула ЭТрН для <c>DocumentsModule.PrintTitleAsync</c>: XML-документ титула и его
/// detached-подпись. НЕ путать с файлами XSD/схем (<c>EtrnSchemaFileContent</c>).
/// </summary>
public sealed record EtrnTitleFileContent(string FileName, byte[] Xml, byte[] Signature);

/// <summary>
/// Описание машины из путевого/транспортного листа: в ТТУ-ТТН 3.6 — элемент
/// <c>VEHICLE</c>; <see cref="FleetId"/>/<see cref="Plate"/>/<see cref="TrailerPlate"/> — его
/// атрибуты (<c>ft</c> / <c>tarnoNomerGosReg</c> / <c>tarnoNomerTrailerGosReg</c>).
/// <see cref="FleetId"/> — ФГИС ПТ <c>uid</c> машины.
/// </summary>
public sealed record EtrnVehicle(
    string FleetId,
    string Plate,
    string? Description = null,
    string? TrailerPlate = null);

/// <summary>
/// Водитель из путевого/транспортного листа: элемент
/// <c>DriverInformation</c>/<c>DRIVER_INFORMATION</c> ТТУ-ТТН 3.6.
/// </summary>
public sealed record EtrnDriver(
    string Name,
    string? LicenseNumber = null,
    string? Phone = null);
