using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;

namespace quateRo.View
{
  public class DropDownButton : ToggleButton
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="DropDownButton"/> class.
    /// </summary>
    public DropDownButton()
    {
      // IsChecked follows the menu's IsOpen, so when the menu closes by any route, such as a click
      // elsewhere or an item chosen, the button unchecks itself.
      Binding binding = new Binding("Menu.IsOpen") { Source = this };
      SetBinding(IsCheckedProperty, binding);
      // transfer datacontext, because context menu is not a visual child of the drop down button itself
      DataContextChanged += (sender, args) =>
      {
        if (Menu != null)
          Menu.DataContext = DataContext;
      };
    }
    /// <summary>
    /// The dependency property.
    /// </summary>
    public static readonly DependencyProperty MenuProperty =
      DependencyProperty.Register("Menu", typeof(ContextMenu),
      typeof(DropDownButton), new UIPropertyMetadata(null, OnMenuChanged));
    /// <summary>
    /// Gets or sets the menu, that is opened, when the
    /// <b>DropDownButton</b> is clicked.
    /// </summary>
    public ContextMenu Menu
    {
      get { return (ContextMenu)GetValue(MenuProperty); }
      set { SetValue(MenuProperty, value); }
    }

    private static void OnMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var button = (DropDownButton)d;
      var menu = (ContextMenu)e.NewValue;
      // The menu is not in the button's visual tree and inherits no DataContext, so it gets a copy
      // when it is assigned.
      menu.DataContext = button.DataContext;
    }

    /// <summary>
    /// Base is not called, so ToggleButton never flips IsChecked itself; the binding alone sets it.
    /// </summary>
    protected override void OnClick()
    {
      if(Menu != null)
      { 
        Menu.PlacementTarget = this;
        Menu.Placement = PlacementMode.Bottom;
        Menu.IsOpen = true;
      }
    }
  }
}
