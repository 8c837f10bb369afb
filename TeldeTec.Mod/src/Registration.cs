// The assembly's registration the mod loader reads to find and name the mod.
[assembly: MelonLoader.MelonInfo(typeof(TeldeTec.Mod.TeldeTecMod), "QuavaDor", "4.0.1", "TeldeTec")]
