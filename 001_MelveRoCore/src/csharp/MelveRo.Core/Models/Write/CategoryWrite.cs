namespace MelveRo.Core.Models.Write;

public enum CategoryStatus { Active, Hidden }
