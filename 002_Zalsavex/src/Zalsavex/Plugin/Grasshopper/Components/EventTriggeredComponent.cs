using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Grasshopper.Components;

#pragma warning disable GH002 // https://developer.rhino3d.com/api/grasshopper/html/P_Grasshopper_Kernel_GH_RuntimeMessageLevel.htm

/// <summary>
/// Component which stores <see cref="GH_RuntimeMessageLevel"/> and <see cref="GH_RuntimeMessageLevel"/> locally instead of using the components own runtime messages.
/// Only use this if at least one input is connected to an event trigger to prevent unwanted results.
/// </summary>
public abstract class EventTriggeredComponent<T> : ZalsavexTaskCapableComponent<T>
{
    /// <summary>
    /// True only during the extra solution that publishes cached results.
    /// </summary>
    private bool setData = false;
    /// <summary>
    /// True from the first triggered iteration until the publishing solution ends.
    /// </summary>
    private bool runEnabled = false;
    private int runParameterIndex;
    /// <summary>
    /// Results keyed by iteration. They are replayed in every later solution while Run is false.
    /// </summary>
    private readonly Dictionary<int, T> executionData = new();
    private readonly List<(GH_RuntimeMessageLevel level, string text)> runtimeMessages = new();

    protected EventTriggeredComponent(string name, string nickname, string description, string subCategory) : base(name, nickname, description, subCategory)
    {
    }
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBooleanParameter("Run", "Run", "", GH_ParamAccess.item);
        runParameterIndex = pManager.ParamCount - 1;
    }

    protected override void ExpireDownStreamObjects()
    {
        // Prevent flooding downstream components
        if (setData || Locked)
        {
            // Downstream is expired only when results are published or the component is locked. A
            // triggered run alone does not expire it.
            base.ExpireDownStreamObjects();
        }
    }

    protected override void AfterSolveInstance()
    {
        if (runEnabled)
        {
            // Second solution done. Clear both flags and stamp the finish time.
            if (setData)
            {
                // finished execution
                setData = false;
                runEnabled = false;
                Message = $"{DateTime.Now:HH:mm:ss}";
            }
            else
            {
                // last instance done, set output in next run
                setData = true;
                
                // The run's solution has ended, so schedule another on the UI thread. In that
                // solution SolveInstance only replays the cached data.
                RhinoApp.InvokeOnUiThread(() => ExpireSolution(true));
                
            }
        }
        // Update messages
        foreach (var msg in runtimeMessages)
        {
            // Stored messages are re-added after every solution, so they remain until the next run
            // clears them.
            base.AddRuntimeMessage(msg.level, msg.text);
        }
        base.AfterSolveInstance();
    }

    protected sealed override void SolveInstance(IGH_DataAccess dataAccess)
    {
        var run = false;
        // Skip work while publishing, or when Run is false or missing.
        if (setData || !dataAccess.GetData(runParameterIndex, ref run) || !run)
        {
            // prevent unnecessary runs and cache SetData calls during Setup phase
            if (!InPreSolve && executionData.TryGetValue(dataAccess.Iteration, out T? data))
            {
                SetData(dataAccess, data);
            }
            return;
        }

        // Only the first triggered iteration of a run resets the cache and messages. Later
        // iterations add to them.
        if (!runEnabled)
        {
            executionData.Clear();
            runtimeMessages.Clear();
            runEnabled = true;
            Message = string.Empty;
        }
        base.SolveInstance(dataAccess);

    }

    public override void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
    {
        // Messages are collected here instead of shown at once. AfterSolveInstance adds them.
        runtimeMessages.Add((level, text));
    }

    protected override void SetDataInternal(IGH_DataAccess dataAccess, T data)
    {
        // Cache before setting, so the publishing solution can replay this iteration's result.
        executionData[dataAccess.Iteration] = data;
        SetData(dataAccess, data);
    }
}
