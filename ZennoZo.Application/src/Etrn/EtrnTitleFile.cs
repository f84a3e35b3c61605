namespace ZennoZo.Application.Etrn;

/// <summary>Pure ЭТрН fragment signer data. It contains no secrets.</summary>
/// <param name="FullName">Signer ФИО, uppercase.</param>
/// <param name="Position">Customer-supplied job title.</param>
/// <param name="Inn">12-digit individual ИНН.</param>
public sealed record EtrnSignerInfo(string FullName, string Position, string Inn);

/// <summary>Generated ЭТрН-S0001 title-file handoff bytes.</summary>
/// <param name="FileName">Sanitised output file name.</param>
/// <param name="Xml">UTF-8-with-BOM XML bytes.</param>
/// <param name="FormatVersion">Always "5.03" for this fixed generator.</param>
public sealed record EtrnTitleFile(string FileName, byte[] Xml, string FormatVersion);
