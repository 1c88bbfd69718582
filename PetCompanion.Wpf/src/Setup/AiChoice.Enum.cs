namespace PetCompanion.Wpf.Setup;

/// <summary>What you ask the setup card for, as opposed to what your machine can give.</summary>
public enum AiChoice { LocalAndCloud, LocalOnly, CloudOnly }
