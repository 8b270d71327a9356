namespace __XamlGeneratedCode__;

/// <summary>
/// The Styles dictionary's other half (its code-behind): the constructor that builds the styles of Styles.g.cs.
/// </summary>
public partial class __Type19D1A3C1AD27973B
{
    /// <summary>
    /// Keep InitializeComponent here; without it the dictionary's styles are never built.
    /// </summary>
    public __Type19D1A3C1AD27973B()
    {
        InitializeComponent();
    }
}
