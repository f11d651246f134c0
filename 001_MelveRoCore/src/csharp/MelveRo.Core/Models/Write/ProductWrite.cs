namespace MelveRo.Core.Models.Write;

public enum ProductStatus { Available, Hidden, OutOfStock }
