using System.Collections;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>Components used as elements. A component type declares <c>render:{surface}</c> methods (<c>render:terminal</c>
/// for kscript-ui); each use of the type as an element runs the one for the active surface, with the use's attributes mapped
/// onto the instance's fields. <c>&lt;slot /&gt;</c> in a render draws what was written inside the use.</summary>
public static class ComponentElements
{
    internal static readonly ElementInfo Info = new("Component", "A component, drawn where it is written.",
        ContentKind.Annotation) { AllowsExtraAttributes = true };

    internal static readonly ElementInfo SlotInfo = new("slot", "In a layout or component: where the page's (or caller's) content goes. In a component's render for a window, a document or the terminal, it draws what was written inside the component where it is used.",
        ContentKind.Split, [new AttributeInfo("name", AttributeKind.ElementName, "A named slot, in a page's layout or component.")])
        { Context = ElementContext.RequiresActiveUiContext,
            Example = "<type name=\"Panel\" extends=\"Component\">\n  <field name=\"title\" type=\"string\" />\n  <fn name=\"render\">\n    <echo>{$title}</echo>\n    <slot />\n  </fn>\n</type>\n<Panel title=\"Notes\">\n  <echo>Buy milk</echo>\n</Panel>" };

    /// <summary>
    /// The list is static and shared by every interpreter in the process, so every access is
    /// locked.
    /// </summary>
    static readonly List<RenderSurface> Surfaces = [];

    /// <summary>
    /// Registering a name again replaces the earlier surface, so names stay unique in the list.
    /// </summary>
    public static void AddSurface(RenderSurface surface) { lock (Surfaces) { Surfaces.RemoveAll(s => s.Name == surface.Name); Surfaces.Add(surface); } }

    /// <summary>
    /// Registration order decides which surface wins when more than one is active.
    /// </summary>
    static RenderSurface? ActiveSurface() { lock (Surfaces) return Surfaces.FirstOrDefault(s => s.Active); }

    /// <summary>Whether an element name may reach a component: it is capitalised and the module declares a component type of
    /// that name, or has an import that could supply one.</summary>
    internal static bool MayBeComponent(Module module, string name) =>
        name.Length > 0 && char.IsUpper(name[0]) && module.Document.DescendantElements().Any(e =>
            (ComponentScript.IsComponentType(e) && e.GetAttributeValue("name")?.Trim() == name) || (e.Name == "import" && e.GetAttribute("path") != null));

    /// <summary>Draws one component use: finds the type the element names, takes its instance from the active surface (or builds
    /// one when none is active), and calls the type's <c>render:{surface}</c> method with the instance as its receiver.</summary>
    internal static bool? Run(ElementRun run)
    {
        // The method to call is render:{surface}, where surface names the active renderer; with none active it is the terminal.
        var surface = ActiveSurface();
        string? target = surface?.Name;
        // With no active surface, no instance is kept between drawings, and each one is built
        // fresh by Refresh.
        target ??= "terminal";
        var option = ComponentScript.RenderKey(target);

        // The element must name a component type in scope, and that type must declare a render for the target.
        var name = ElementInfo.BareName(run.Element.Name);
        // A name bound to anything but a component type is reported as an unknown element, not as
        // a type error.
        if (!run.Scope.TryGet(name, out var bound) || bound is not RecordType type || !type.IsComponent)
            throw run.Error(run.Interpreter.UnknownElement(run.Module, name), null, "Syntax");

        // A component with no render for the target surface fails. It does not fall back to
        // another surface's render.
        if (!type.OwnMethods.TryGetValue(option, out var method))
            throw run.Error(ComponentScript.NoRenderFor(type.Name, target), null, "Type");

        // The attributes, given by the element: each value is interpolated, and an attribute written bare is `true`.
        // id is kept only when the type declares such a field.
        var given = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Dashes become underscores, so data-title fills the field data_title.
        foreach (var attribute in run.Element.Attributes)
            given[attribute.Name.Replace('-', '_')] = attribute.Value == null ? true : run.Interpreter.InterpolateValue(attribute.Value, run.Scope, run.Module);

        // id is read before the removal below, so it still identifies the surface's instance when
        // the type has no id field.
        given.TryGetValue("id", out var id);
        if (type.Field("id") == null) given.Remove("id");

        // The instance (stable per id), with its attribute fields refreshed, whatever it remembered before.
        Record instance = surface != null ? surface.Instance(run, id, Refresh) : Refresh(null);

        var owner = type.MethodOwner(option, method);
        // Passing true binds the record's fields to the instance rather than copying them, so
        // writes in the render land on the instance.
        var methodScope = CatchClauses.BindReceiver(owner.Closure, instance, true);
        var callable = run.Interpreter.DeclareFunction(method, methodScope, owner.Module, type.Catches, instance);

        // The method's own <slot /> elements draw this element's children.
        slots ??= new Stack<ElementRun>();
        // The push happens before the call so a <slot /> in the render finds this use. The pop in
        // finally removes it even when the render throws.
        slots.Push(run);
        try
        {
            var result = run.Interpreter.Call(callable, Array.Empty<object?>(), null, run.Scope, run.Module);
            // This is only reached when the render returned normally.
            if (surface != null) surface.Returned(run, result);
        }
        finally { slots.Pop(); }
        return null;

        // Maps the given attributes onto the type's fields; fields that are not inputs and were not given keep the previous
        // instance's values.
        Record Refresh(Record? previous)
        {
            var mapper = new ShapeMapper(run.Interpreter, type.Closure, type.Module, true);
            var attributes = mapper.MapRecord(given, type, "$", 0, OmittedField);
            mapper.ThrowIfAny(type.Name, TypeRef.Of(type, 0));

            // Computed fields are never carried over from the previous instance.
            var inputs = type.Fields.Where(f => !f.Computed).ToList();
            // Without a previous instance, every field comes from the attributes or its
            // initializer.
            if (previous != null)
                foreach (var f in inputs.Where(f => !f.Input && !given.ContainsKey(f.Name))) attributes[f.Name] = previous[f.Name];

            return attributes;
        }
    }

    /// <summary>One <c>&lt;slot&gt;</c>: runs the children of the nearest enclosing component use. Only meaningful inside a
    /// component's render method.</summary>
    internal static bool? Slot(ElementRun run)
    {
        // slots is per thread and stays null until a component first renders on that thread.
        if (slots == null || slots.Count == 0)
            throw run.Error(Wording.Prose("<slot> only works in a component's render, where it draws what was written inside the component."), null, "Syntax");

        // The children run against the component use's own scope; the use is taken off while they run, so a slot inside
        // them reaches the next one out.
        var caller = slots.Pop();
        // Pushing back in finally restores the use for the rest of the render, even when a child
        // throws.
        try { caller.RunChildren(null); }
        finally { slots.Push(caller); }
        return null;
    }

    // The component uses currently rendering on this thread, innermost on top.
    [ThreadStatic] static Stack<ElementRun>? slots;

    /// <summary>The value of a component's field the use did not name: what its type's initializer produces, or null when the
    /// type has none.</summary>
    static object? OmittedField(FieldDefinition field) => ShapeMapper.Initializer(field.Type)?.Invoke();
}
