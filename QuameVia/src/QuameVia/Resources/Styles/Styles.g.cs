#pragma warning disable
namespace __XamlGeneratedCode__ {
    using global::Microsoft.Maui.Controls;
    using global::System;
    using System.Diagnostics.CodeAnalysis;
    using global::System.Reflection;
    
    
    /// <summary>
    /// Styles
    /// </summary>
    public partial class __Type19D1A3C1AD27973B : global::Microsoft.Maui.Controls.ResourceDictionary {
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
        private void InitializeComponent() {
            Style pageStyle = new Style(typeof(ContentPage));
            pageStyle.Setters.Add(ThemedSetter(VisualElement.BackgroundColorProperty, Resource("PageLight"), Resource("PageDark")));
            Add(pageStyle);

            Style labelStyle = new Style(typeof(Label));
            labelStyle.Setters.Add(PlainSetter(Label.FontFamilyProperty, "OpenSansRegular"));
            labelStyle.Setters.Add(ThemedSetter(Label.TextColorProperty, Resource("TextPrimaryLight"), Resource("TextPrimaryDark")));
            Add(labelStyle);

            Style pageTitleStyle = new Style(typeof(Label));
            pageTitleStyle.Setters.Add(PlainSetter(Label.FontFamilyProperty, "OpenSansSemibold"));
            pageTitleStyle.Setters.Add(PlainSetter(Label.FontSizeProperty, 30d));
            pageTitleStyle.Setters.Add(PlainSetter(Label.LineBreakModeProperty, global::Microsoft.Maui.LineBreakMode.WordWrap));
            Add("PageTitleStyle", pageTitleStyle);

            Style eyebrowStyle = new Style(typeof(Label));
            eyebrowStyle.Setters.Add(PlainSetter(Label.FontFamilyProperty, "OpenSansSemibold"));
            eyebrowStyle.Setters.Add(PlainSetter(Label.FontSizeProperty, 11d));
            eyebrowStyle.Setters.Add(PlainSetter(Label.CharacterSpacingProperty, 1.2));
            eyebrowStyle.Setters.Add(ThemedSetter(Label.TextColorProperty, Resource("BrandAccentStrong"), Resource("BrandAccent")));
            Add("EyebrowStyle", eyebrowStyle);

            Style heroTitleStyle = new Style(typeof(Label));
            heroTitleStyle.Setters.Add(PlainSetter(Label.FontFamilyProperty, "OpenSansSemibold"));
            heroTitleStyle.Setters.Add(PlainSetter(Label.FontSizeProperty, 34d));
            heroTitleStyle.Setters.Add(PlainSetter(Label.TextColorProperty, Resource("White")));
            Add("HeroTitleStyle", heroTitleStyle);

            Style sectionTitleStyle = new Style(typeof(Label));
            sectionTitleStyle.Setters.Add(PlainSetter(Label.FontFamilyProperty, "OpenSansSemibold"));
            sectionTitleStyle.Setters.Add(PlainSetter(Label.FontSizeProperty, 18d));
            Add("SectionTitleStyle", sectionTitleStyle);

            Style serviceTitleStyle = new Style(typeof(Label));
            serviceTitleStyle.Setters.Add(PlainSetter(Label.FontFamilyProperty, "OpenSansSemibold"));
            serviceTitleStyle.Setters.Add(PlainSetter(Label.FontSizeProperty, 16d));
            Add("ServiceTitleStyle", serviceTitleStyle);

            Style serviceStateStyle = new Style(typeof(Label));
            serviceStateStyle.Setters.Add(PlainSetter(Label.FontFamilyProperty, "OpenSansSemibold"));
            serviceStateStyle.Setters.Add(PlainSetter(Label.FontSizeProperty, 14d));
            Add("ServiceStateStyle", serviceStateStyle);

            Style bodySecondaryStyle = new Style(typeof(Label));
            bodySecondaryStyle.Setters.Add(PlainSetter(Label.FontSizeProperty, 14d));
            bodySecondaryStyle.Setters.Add(ThemedSetter(Label.TextColorProperty, Resource("TextSecondaryLight"), Resource("TextSecondaryDark")));
            bodySecondaryStyle.Setters.Add(PlainSetter(Label.LineBreakModeProperty, global::Microsoft.Maui.LineBreakMode.WordWrap));
            Add("BodySecondaryStyle", bodySecondaryStyle);

            Style captionStyle = new Style(typeof(Label));
            captionStyle.Setters.Add(PlainSetter(Label.FontFamilyProperty, "OpenSansRegular"));
            captionStyle.Setters.Add(PlainSetter(Label.FontSizeProperty, 12d));
            captionStyle.Setters.Add(ThemedSetter(Label.TextColorProperty, Resource("TextMutedLight"), Resource("TextMutedDark")));
            Add("CaptionStyle", captionStyle);

            Style formLabelStyle = new Style(typeof(Label));
            formLabelStyle.Setters.Add(PlainSetter(Label.FontFamilyProperty, "OpenSansSemibold"));
            formLabelStyle.Setters.Add(PlainSetter(Label.FontSizeProperty, 13d));
            Add("FormLabelStyle", formLabelStyle);

            Style fieldHintStyle = new Style(typeof(Label));
            fieldHintStyle.BasedOn = (Style)Resource("CaptionStyle");
            fieldHintStyle.Setters.Add(PlainSetter(Label.FontSizeProperty, 11d));
            Add("FieldHintStyle", fieldHintStyle);

            Style statusValueStyle = new Style(typeof(Label));
            statusValueStyle.Setters.Add(PlainSetter(Label.FontFamilyProperty, "OpenSansSemibold"));
            statusValueStyle.Setters.Add(PlainSetter(Label.FontSizeProperty, 15d));
            statusValueStyle.Setters.Add(ThemedSetter(Label.TextColorProperty, Resource("BrandAccentStrong"), Resource("BrandAccent")));
            Add("StatusValueStyle", statusValueStyle);

            Style successTextStyle = new Style(typeof(Label));
            successTextStyle.BasedOn = (Style)Resource("ServiceStateStyle");
            successTextStyle.Setters.Add(ThemedSetter(Label.TextColorProperty, Resource("Success"), "#80DFBB"));
            Add("SuccessTextStyle", successTextStyle);

            Style warningTextStyle = new Style(typeof(Label));
            warningTextStyle.BasedOn = (Style)Resource("ServiceStateStyle");
            warningTextStyle.Setters.Add(ThemedSetter(Label.TextColorProperty, Resource("Warning"), Resource("BrandAccent")));
            Add("WarningTextStyle", warningTextStyle);

            Style cardStyle = new Style(typeof(Border));
            cardStyle.Setters.Add(ThemedSetter(VisualElement.BackgroundColorProperty, Resource("SurfaceLight"), Resource("SurfaceDark")));
            cardStyle.Setters.Add(ThemedSetter(Border.StrokeProperty, Resource("BorderLight"), Resource("BorderDark")));
            cardStyle.Setters.Add(PlainSetter(Border.StrokeThicknessProperty, 1d));
            cardStyle.Setters.Add(PlainSetter(Border.PaddingProperty, new global::Microsoft.Maui.Thickness(24d)));
            cardStyle.Setters.Add(PlainSetter(Border.StrokeShapeProperty, RoundedShape(20d)));
            Add("CardStyle", cardStyle);

            Style heroCardStyle = new Style(typeof(Border));
            heroCardStyle.Setters.Add(PlainSetter(VisualElement.BackgroundColorProperty, Resource("BrandInk")));
            heroCardStyle.Setters.Add(PlainSetter(Border.StrokeProperty, Resource("BrandInk")));
            heroCardStyle.Setters.Add(PlainSetter(Border.StrokeThicknessProperty, 1d));
            heroCardStyle.Setters.Add(PlainSetter(Border.PaddingProperty, new global::Microsoft.Maui.Thickness(32d)));
            heroCardStyle.Setters.Add(PlainSetter(Border.StrokeShapeProperty, RoundedShape(24d)));
            Add("HeroCardStyle", heroCardStyle);

            Style insetCardStyle = new Style(typeof(Border));
            insetCardStyle.Setters.Add(ThemedSetter(VisualElement.BackgroundColorProperty, Resource("SurfaceMutedLight"), Resource("SurfaceMutedDark")));
            insetCardStyle.Setters.Add(ThemedSetter(Border.StrokeProperty, Resource("BorderLight"), Resource("BorderDark")));
            insetCardStyle.Setters.Add(PlainSetter(Border.StrokeThicknessProperty, 1d));
            insetCardStyle.Setters.Add(PlainSetter(Border.PaddingProperty, new global::Microsoft.Maui.Thickness(14d)));
            Add("InsetCardStyle", insetCardStyle);

            Style statusPillStyle = new Style(typeof(Border));
            statusPillStyle.Setters.Add(PlainSetter(Border.PaddingProperty, new global::Microsoft.Maui.Thickness(10d, 5d)));
            statusPillStyle.Setters.Add(PlainSetter(Border.StrokeThicknessProperty, 0d));
            Add("StatusPillStyle", statusPillStyle);

            Style successBannerStyle = new Style(typeof(Border));
            successBannerStyle.Setters.Add(ThemedSetter(VisualElement.BackgroundColorProperty, Resource("SuccessSoft"), Resource("SuccessSoftDark")));
            successBannerStyle.Setters.Add(PlainSetter(Border.StrokeProperty, Resource("Success")));
            successBannerStyle.Setters.Add(PlainSetter(Border.StrokeThicknessProperty, 1d));
            successBannerStyle.Setters.Add(PlainSetter(Border.PaddingProperty, new global::Microsoft.Maui.Thickness(16d)));
            Add("SuccessBannerStyle", successBannerStyle);

            Style warningBannerStyle = new Style(typeof(Border));
            warningBannerStyle.Setters.Add(ThemedSetter(VisualElement.BackgroundColorProperty, Resource("WarningSoft"), Resource("WarningSoftDark")));
            warningBannerStyle.Setters.Add(ThemedSetter(Border.StrokeProperty, Resource("Warning"), Resource("BrandAccent")));
            warningBannerStyle.Setters.Add(PlainSetter(Border.StrokeThicknessProperty, 1d));
            warningBannerStyle.Setters.Add(PlainSetter(Border.PaddingProperty, new global::Microsoft.Maui.Thickness(16d)));
            Add("WarningBannerStyle", warningBannerStyle);

            Style dangerBannerStyle = new Style(typeof(Border));
            dangerBannerStyle.Setters.Add(ThemedSetter(VisualElement.BackgroundColorProperty, Resource("DangerSoft"), Resource("DangerSoftDark")));
            dangerBannerStyle.Setters.Add(PlainSetter(Border.StrokeProperty, Resource("Danger")));
            dangerBannerStyle.Setters.Add(PlainSetter(Border.StrokeThicknessProperty, 1d));
            dangerBannerStyle.Setters.Add(PlainSetter(Border.PaddingProperty, new global::Microsoft.Maui.Thickness(16d)));
            Add("DangerBannerStyle", dangerBannerStyle);

            Style buttonStyle = new Style(typeof(Button));
            buttonStyle.Setters.Add(PlainSetter(Button.FontFamilyProperty, "OpenSansSemibold"));
            buttonStyle.Setters.Add(PlainSetter(Button.FontSizeProperty, 14d));
            buttonStyle.Setters.Add(PlainSetter(Button.TextColorProperty, Resource("White")));
            buttonStyle.Setters.Add(PlainSetter(VisualElement.BackgroundColorProperty, Resource("BrandAccentStrong")));
            buttonStyle.Setters.Add(PlainSetter(Button.CornerRadiusProperty, 12));
            buttonStyle.Setters.Add(PlainSetter(Button.PaddingProperty, new global::Microsoft.Maui.Thickness(20d, 12d)));
            buttonStyle.Setters.Add(PlainSetter(VisualElement.MinimumHeightRequestProperty, 48d));
            Add(buttonStyle);

            Style secondaryButtonStyle = new Style(typeof(Button));
            secondaryButtonStyle.Setters.Add(ThemedSetter(Button.TextColorProperty, Resource("BrandEspresso"), Resource("TextPrimaryDark")));
            secondaryButtonStyle.Setters.Add(ThemedSetter(VisualElement.BackgroundColorProperty, Resource("SurfaceLight"), Resource("SurfaceDark")));
            secondaryButtonStyle.Setters.Add(ThemedSetter(Button.BorderColorProperty, Resource("BorderLight"), Resource("BorderDark")));
            secondaryButtonStyle.Setters.Add(PlainSetter(Button.BorderWidthProperty, 1d));
            Add("SecondaryButtonStyle", secondaryButtonStyle);

            Style quietButtonStyle = new Style(typeof(Button));
            quietButtonStyle.Setters.Add(ThemedSetter(Button.TextColorProperty, Resource("TextSecondaryLight"), Resource("TextSecondaryDark")));
            quietButtonStyle.Setters.Add(PlainSetter(VisualElement.BackgroundColorProperty, global::Microsoft.Maui.Graphics.Colors.Transparent));
            quietButtonStyle.Setters.Add(PlainSetter(Button.PaddingProperty, new global::Microsoft.Maui.Thickness(8d, 6d)));
            quietButtonStyle.Setters.Add(PlainSetter(VisualElement.MinimumHeightRequestProperty, 36d));
            Add("QuietButtonStyle", quietButtonStyle);

            Style entryStyle = new Style(typeof(Entry));
            entryStyle.Setters.Add(PlainSetter(Entry.FontFamilyProperty, "OpenSansRegular"));
            entryStyle.Setters.Add(PlainSetter(Entry.FontSizeProperty, 14d));
            entryStyle.Setters.Add(ThemedSetter(Entry.TextColorProperty, Resource("TextPrimaryLight"), Resource("TextPrimaryDark")));
            entryStyle.Setters.Add(ThemedSetter(Entry.PlaceholderColorProperty, Resource("TextMutedLight"), Resource("TextMutedDark")));
            entryStyle.Setters.Add(PlainSetter(VisualElement.BackgroundColorProperty, global::Microsoft.Maui.Graphics.Colors.Transparent));
            entryStyle.Setters.Add(PlainSetter(VisualElement.MinimumHeightRequestProperty, 46d));
            entryStyle.Setters.Add(PlainSetter(Entry.ClearButtonVisibilityProperty, global::Microsoft.Maui.ClearButtonVisibility.WhileEditing));
            Add(entryStyle);

            Style pickerStyle = new Style(typeof(Picker));
            pickerStyle.Setters.Add(PlainSetter(Picker.FontFamilyProperty, "OpenSansRegular"));
            pickerStyle.Setters.Add(PlainSetter(Picker.FontSizeProperty, 14d));
            pickerStyle.Setters.Add(ThemedSetter(Picker.TextColorProperty, Resource("TextPrimaryLight"), Resource("TextPrimaryDark")));
            pickerStyle.Setters.Add(ThemedSetter(Picker.TitleColorProperty, Resource("TextMutedLight"), Resource("TextMutedDark")));
            pickerStyle.Setters.Add(PlainSetter(VisualElement.BackgroundColorProperty, global::Microsoft.Maui.Graphics.Colors.Transparent));
            pickerStyle.Setters.Add(PlainSetter(VisualElement.MinimumHeightRequestProperty, 46d));
            Add(pickerStyle);

            Style activityIndicatorStyle = new Style(typeof(ActivityIndicator));
            activityIndicatorStyle.Setters.Add(PlainSetter(ActivityIndicator.ColorProperty, Resource("BrandAccentStrong")));
            Add(activityIndicatorStyle);

            Style fieldStyle = new Style(typeof(Border));
            fieldStyle.Setters.Add(ThemedSetter(VisualElement.BackgroundColorProperty, Resource("SurfaceMutedLight"), Resource("SurfaceMutedDark")));
            fieldStyle.Setters.Add(ThemedSetter(Border.StrokeProperty, Resource("BorderLight"), Resource("BorderDark")));
            fieldStyle.Setters.Add(PlainSetter(Border.StrokeThicknessProperty, 1d));
            fieldStyle.Setters.Add(PlainSetter(Border.PaddingProperty, new global::Microsoft.Maui.Thickness(12d, 2d)));
            fieldStyle.Setters.Add(PlainSetter(Border.StrokeShapeProperty, RoundedShape(12d)));
            Add("FieldStyle", fieldStyle);

            Style iconWellStyle = new Style(typeof(Border));
            iconWellStyle.Setters.Add(PlainSetter(VisualElement.BackgroundColorProperty, Resource("AccentSoft")));
            iconWellStyle.Setters.Add(PlainSetter(Border.StrokeThicknessProperty, 0d));
            iconWellStyle.Setters.Add(PlainSetter(VisualElement.WidthRequestProperty, 44d));
            iconWellStyle.Setters.Add(PlainSetter(VisualElement.HeightRequestProperty, 44d));
            iconWellStyle.Setters.Add(PlainSetter(Border.PaddingProperty, new global::Microsoft.Maui.Thickness(11d)));
            iconWellStyle.Setters.Add(PlainSetter(View.HorizontalOptionsProperty, LayoutOptions.Start));
            iconWellStyle.Setters.Add(PlainSetter(Border.StrokeShapeProperty, RoundedShape(14d)));
            Add("IconWellStyle", iconWellStyle);

            Style tabbedPageStyle = new Style(typeof(TabbedPage));
            tabbedPageStyle.Setters.Add(PlainSetter(TabbedPage.BarBackgroundColorProperty, Resource("BrandInk")));
            tabbedPageStyle.Setters.Add(PlainSetter(TabbedPage.BarTextColorProperty, Resource("White")));
            tabbedPageStyle.Setters.Add(PlainSetter(TabbedPage.SelectedTabColorProperty, Resource("BrandAccent")));
            tabbedPageStyle.Setters.Add(PlainSetter(TabbedPage.UnselectedTabColorProperty, global::Microsoft.Maui.Graphics.Color.FromArgb("#D0D5DD")));
            Add(tabbedPageStyle);
        }

        private static Setter PlainSetter(BindableProperty property, object value) {
            return new Setter { Property = property, Value = value };
        }

        private static Setter ThemedSetter(BindableProperty property, object light, object dark) {
            Setter setter = new Setter { Property = property };
            global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension themeBinding = new global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension();
            themeBinding.Light = light;
            themeBinding.Dark = dark;
            global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider services = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider();
            services.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget),
                new global::Microsoft.Maui.Controls.Xaml.Internals.ValueTargetProvider(setter, typeof(Setter).GetRuntimeProperty("Value")));
            setter.Value = ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension<BindingBase>)themeBinding).ProvideValue(services);
            return setter;
        }

        private static global::Microsoft.Maui.Controls.Shapes.RoundRectangle RoundedShape(double cornerRadius) {
            global::Microsoft.Maui.Controls.Shapes.RoundRectangle shape = new global::Microsoft.Maui.Controls.Shapes.RoundRectangle();
            shape.SetValue(global::Microsoft.Maui.Controls.Shapes.RoundRectangle.CornerRadiusProperty, new global::Microsoft.Maui.CornerRadius(cornerRadius));
            return shape;
        }

        private object Resource(string key) {
            if (TryGetValue(key, out object value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new global::Microsoft.Maui.Controls.Xaml.XamlParseException($"StaticResource not found for key {key}");
        }
    }
}
