namespace TcmbKur.App.Setup;

/// <summary>Kurulacak Windows servisinin tanımı.</summary>
public sealed record ServiceDefinition(string ServiceName, string BinPath, string DisplayName, string Description, string Urls);
