#nullable enable
