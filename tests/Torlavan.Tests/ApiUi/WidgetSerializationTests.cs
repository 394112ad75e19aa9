/*
 * Tests the widget-definition helpers. WidgetUtils.CloneWidget must rebuild a modal so that every
 * nested child keeps its concrete type, including the footer children of a nested window.
 * WidgetUtils.FindById must search footer children as well as body children. Icon must deserialize
 * from a bare JSON string and from a JSON object.
 */
using System.Text.Json;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;

namespace Torlavan.Tests.ApiUi;

public sealed class WidgetSerializationTests
{
    /// <summary>
    /// Builds a new tree on every call, so the tests share no instances. Footer buttons sit at two
    /// depths: on the modal itself and inside the nested window.
    /// </summary>
    private static ModalDefinition BuildModal() => new()
    {
        Id = "dialog",
        Children =
        {
            new StackDefinition
            {
                Id = "body",
                Children =
                {
                    new LabelDefinition { Id = "caption", Text = "Name" },
                    new WindowDefinition
                    {
                        Id = "inner",
                        FooterChildren = { new ButtonDefinition { Id = "inner_close", Icon = Icon.Asset("ui/close.png") } },
                    },
                },
            },
        },
        FooterChildren = { new ButtonDefinition { Id = "btn_ok", Text = "OK" } },
    };

    [Fact]
    public void CloneOfModalKeepsTheTypesOfNestedChildren()
    {
        var clone = Assert.IsType<ModalDefinition>(WidgetUtils.CloneWidget(BuildModal()));

        var body = Assert.IsType<StackDefinition>(Assert.Single(clone.Children));
        Assert.IsType<LabelDefinition>(body.Children[0]);
        var window = Assert.IsType<WindowDefinition>(body.Children[1]);
        var close = Assert.IsType<ButtonDefinition>(Assert.Single(window.FooterChildren));
        // Compares the icon with Equal, because the clone holds an icon that equals the original,
        // not the same reference.
        Assert.Equal(Icon.Asset("ui/close.png"), close.Icon);
        Assert.Equal("OK", Assert.IsType<ButtonDefinition>(Assert.Single(clone.FooterChildren)).Text);
    }

    [Fact]
    public void FindByIdFindsFooterChildren()
    {
        var modal = BuildModal();

        // Same requires the very instance in the tree to be returned, not a copy.
        Assert.Same(modal.FooterChildren[0], WidgetUtils.FindById(modal, "btn_ok"));
        var window = (WindowDefinition)((StackDefinition)modal.Children[0]).Children[1];
        Assert.Same(window.FooterChildren[0], WidgetUtils.FindById(modal, "inner_close"));
    }

    [Fact]
    public void IconReadsBackFromStringAndObjectJson()
    {
        // A bare JSON string reads as a font icon holding that text.
        Assert.Equal(Icon.Font("★"), JsonSerializer.Deserialize<Icon>("\"★\""));
        // The object form names its kind in Type and its path in Id.
        Assert.Equal(Icon.Asset("ui/colony.png"), JsonSerializer.Deserialize<Icon>("{\"Type\":\"Asset\",\"Id\":\"ui/colony.png\"}"));
    }
}
