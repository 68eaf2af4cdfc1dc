/*
 * Extends Godot's Button with one public boolean flag, initially true.
 */
using Godot;

public partial class UpdateButton : Button
{

    public bool previousState = true;
}
