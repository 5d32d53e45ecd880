using System;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Interfaces;

namespace CyneRa.Maps;

/// <summary>Exposes the methods and properties by a task</summary>
internal interface TaskCustomer
{
	/// <summary>Gets or sets the header of a task</summary>
	IAwnHeader Header { get; set; }

	/// <summary>Gets or sets the license of a task</summary>
	string License { get; set; }

	/// <summary>Gets or sets the priority of a task</summary>
	int Priority { get; set; }

	/// <summary>Gets or sets the reserved DI of a task</summary>
	AwnDIQuality DIQuality { get; set; }

	/// <summary>Gets or sets the reserved DO of a task</summary>
	AwnDOQuality DOQuality { get; set; }

	/// <summary>Gets or sets the repetition property of a task</summary>
	AwnRepeat Repeat { get; set; }

	/// <summary>Gets or sets the repetition since property of a task</summary>
	DateTime RepeatSince { get; set; }

	/// <summary>
	/// Returns the task's action; SetAction replaces it.
	/// </summary>
	AwnAction GetAction();

	void SetAction(AwnAction action);

	/// <summary>
	/// Gives the task's label.
	/// </summary>
	string GetLabel();

	/// <summary>
	/// Replaces the task's label.
	/// </summary>
	void SetLabel(string label);
}
