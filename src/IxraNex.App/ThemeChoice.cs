namespace IxraNex.App;

/// <summary>Tema escolhido: seguir o Windows, claro ou escuro.</summary>
internal enum ThemeChoice
{
    System,
    Light,
    Dark,
}
