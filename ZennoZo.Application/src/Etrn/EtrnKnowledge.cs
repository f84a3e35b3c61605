namespace ZennoZo.Application.Etrn;

/// <summary>Постоянные сведения об обмене ЭТрН.</summary>
public static class EtrnKnowledge
{
    /// <summary>Тестовый контур оператора.</summary>
    public const string EnvironmentTest = "test";

    /// <summary>Рабочий контур оператора.</summary>
    public const string EnvironmentProduction = "production";
}
