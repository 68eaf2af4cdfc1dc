// The start: does Godot's part for the launcher. It builds the tree that the launcher's scene would
// hold, sets Main's exported values, runs it and clicks the controls named on the command line.
// Usage: dotnet run --project example -- API_URL [CONTROL ...]
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

SceneTree tree = Scene.Start(args[0]);
Console.WriteLine("start: " + Scene.Describe(tree));
foreach (string control in args.Skip(1))
{
    Scene.Click(tree, control);
    Console.WriteLine(control + ": " + Scene.Describe(tree));
    if (tree.QuitRequested)
    {
        Console.WriteLine("The launcher quit.");
        break;
    }
}

public static class Scene
{
    static readonly string[] Buttons = { "LaunchButton", "LaunchWithConsole", "UpdateButton", "CheckUpdateButton" };

    public static SceneTree Start(string apiUrl)
    {
        var main = new Main { Name = "Main" };
        main.AddChild(new Button { Name = "LaunchButton" });
        main.AddChild(new CheckButton { Name = "LaunchWithConsole" });
        var updateButton = new UpdateButton { Name = "UpdateButton" };
        updateButton.AddToGroup("update_buttons");
        main.AddChild(updateButton);
        main.AddChild(new Button { Name = "CheckUpdateButton" });
        main.AddChild(new ProgressBar { Name = "DownloadBar" });
        main.AddChild(new Label { Name = "NoticeText" });
        main.Set("windowsBranch", "windows");
        main.Set("linuxBranch", "linux");
        main.Set("apiUrl", apiUrl);

        var tree = new SceneTree();
        tree.Root.AddChild(main);
        tree.Run();
        return tree;
    }

    public static T Get<T>(SceneTree tree, string name) where T : Node
    {
        return tree.Root.GetNode<T>("%" + name);
    }

    // Clicks the control and runs the main loop until that click's work is done.
    public static void Click(SceneTree tree, string control)
    {
        Get<Button>(tree, control).Click();
        tree.Run();
    }

    public static string Describe(SceneTree tree)
    {
        IEnumerable<Button> buttons = Buttons.Select(name => Get<Button>(tree, name));
        var bar = Get<ProgressBar>(tree, "DownloadBar");
        return $"[{Get<Label>(tree, "NoticeText").Text}]"
            + " shown: " + string.Join(" ", buttons.Where(b => b.Visible).Select(b => b.Name))
            + "; enabled: " + string.Join(" ", buttons.Where(b => !b.Disabled).Select(b => b.Name))
            + "; console: " + (Get<CheckButton>(tree, "LaunchWithConsole").ButtonPressed ? "on" : "off")
            + $"; bar: {(bar.Visible ? "shown" : "hidden")} at {bar.Value}";
    }
}
