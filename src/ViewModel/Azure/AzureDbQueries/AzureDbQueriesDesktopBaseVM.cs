/*
 * Adapts the shared Azure query view model to IDbQueriesVM for the desktop and gives it a title
 * and table icons. Explicit interface members forward each refreshed flag and query list to the
 * inherited property, so both views share one state. The server variant fetches execution plans,
 * plan operators and four query lists from the service proxy inside Task.Run, and it logs any
 * failure instead of throwing. The direct variant declares only a constructor.
 */
using priteZaCommon.Vm;
using NLog;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Visiblox.Charts;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using priteZaCommon.DTO.Sql;
using quateRo.View;
using Screen = System.Windows.Forms.Screen;
using System.Threading.Tasks;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Model.Sql;

namespace quateRo.ViewModel.Azure.AzureDbQueries;

#region AzureDbQueriesDesktopBaseVM

public abstract class AzureDbQueriesDesktopBaseVM : priteZaCommon.Vm.Azure.AzureDbQueriesVM, IDbQueriesVM
{
	private string _controlTitle;
	private bool displayBusyIndicator;

	#region INotifyPropertyChanged

	public string ControlTitle
	{
		get => _controlTitle;
		// Returns early on an unchanged value, so bindings get PropertyChanged only for real
		// changes.
		set	{ if(_controlTitle == value) return; _controlTitle = value;	OnPropertyChanged(); }
	}
	public bool DisplayBusyIndicator
	{
		get => displayBusyIndicator;
		set { if(displayBusyIndicator == value) return;	displayBusyIndicator = value; OnPropertyChanged(); }
	}
	/// <summary>
	/// Writing through the interface sets the inherited flag, the same one the server methods set
	/// after each fetch.
	/// </summary>
	bool IDbQueriesVM.HasRecentRefreshed
	{
		get => HasRecentRefreshed;
		set
		{
			HasRecentRefreshed = value;
		}
	}
	bool IDbQueriesVM.HasSlowestRefreshed
	{
		get => HasSlowestRefreshed;
		set
		{
			HasSlowestRefreshed = value;
		}
	}
	bool IDbQueriesVM.HasExpensiveCpuRefreshed
	{
		get => HasExpensiveCpuRefreshed;
		set
		{
			HasExpensiveCpuRefreshed = value;
		}
	}
	bool IDbQueriesVM.HasExpensiveReadsRefreshed
	{
		get => HasExpensiveReadsRefreshed;
		set
		{
			HasExpensiveReadsRefreshed = value;
		}
	}
	/// <summary>
	/// These return the inherited list references themselves, so interface callers see each later
	/// reassignment on their next read.
	/// </summary>
	List<SqlQuery> IDbQueriesVM.ListSlowQueries => ListSlowQueries;
	List<SqlQuery> IDbQueriesVM.ListRecentQueries => ListRecentQueries;
	List<SqlQuery> IDbQueriesVM.ListCpuQueries => ListCpuQueries;
	List<SqlQuery> IDbQueriesVM.ListReadsQueries => ListReadsQueries;
	#endregion

	#region Constructor

	public AzureDbQueriesDesktopBaseVM(DesktopAzureDbVM azDbVM) : base(azDbVM)
	{
		// A null azDbVM or Name concatenates as empty, which gives the title " > SQL".
		_controlTitle           =  azDbVM?.Name +  " > SQL";
		_enabledIconPath		=	"Images\\table.png";
		_disabledIconPath		=	"Images\\Greyed\\table_grey.png";
		EnableIcon();
		// The icon is enabled first and then disabled when lite mode is on, so its final state
		// follows that setting.
		if (App.IsLiteModeEnabled) DisableIcon();
	}
	#endregion
}
#endregion

#region AzureDbQueriesServerVM - for running via the server
public class AzureDbQueriesServerVM : AzureDbQueriesDesktopBaseVM
{
	public AzureDbQueriesServerVM(DesktopAzureDbVM sqlDbVM) : base(sqlDbVM)
	{
	}

	/// <summary>
	/// On a failed call the exception is logged and an empty string, not null, is returned.
	/// </summary>
	public override async Task<string> GetExePlan(string planHandle)
	{
		try
		{
			var xml = await Task.Run(async () =>
				await App.PriteZaServerProxy.Service.GetAzureDbExePlanAsync(AzureDb.ParentAzureServer.Name,AzureDb.Name, planHandle).ConfigureAwait(false));
			return xml;
		}
		catch (Exception e)
		{
			_logger.Error(e);
		}
		return "";
	}
	public override async Task<List<SqlExecutionPlanOperation>> GetExePlanOperations(string planHandle)
	{
		// Starting with an empty list means a failure returns an empty list rather than null.
		var returnList = new List<SqlExecutionPlanOperation>();
		try
		{
			returnList = await Task.Run(async () =>
				await App.PriteZaServerProxy.Service.GetAzureDbExePlanOperatorsAsync(AzureDb.ParentAzureServer.Name,AzureDb.Name, planHandle).ConfigureAwait(false));
		}
		catch (Exception e)
		{
			_logger.Error(e);
		}
		return returnList;
	}
	public override async Task<List<SqlQuery>> GetSlowQueries()
	{
		try
		{
			ListSlowQueries = await Task.Run(async () =>
				await App.PriteZaServerProxy.Service.GetAzureDbSlowQueriesAsync(AzureDb.ParentAzureServer.Name,AzureDb.Name).ConfigureAwait(false));
		}
		catch (Exception e)
		{
			_logger.Error(e);
		}

		// The flag is set even after a failure, when ListSlowQueries keeps its earlier value.
		HasSlowestRefreshed = true;
		return ListSlowQueries;
	}
	public override async Task<List<SqlQuery>> GetRecentQueries()
	{
		try
		{
			ListRecentQueries = await Task.Run(async () =>
				await App.PriteZaServerProxy.Service.GetAzureDbRecentQueriesAsync(AzureDb.ParentAzureServer.Name,AzureDb.Name).ConfigureAwait(false));
		}
		catch (Exception e)
		{
			_logger.Error(e);
		}

		// As with the slow queries, the flag is set on failure too, and the earlier list stays in
		// place.
		HasRecentRefreshed = true;
		return ListRecentQueries;
	}
	public override async Task<List<SqlQuery>> GetExpensiveCpu()
	{
		try
		{
			ListCpuQueries = await Task.Run(async () =>
				await App.PriteZaServerProxy.Service.GetAzureDbExpensiveCpuAsync(AzureDb.ParentAzureServer.Name,AzureDb.Name).ConfigureAwait(false));
		}
		catch (Exception e)
		{
			_logger.Error(e);
		}

		HasExpensiveCpuRefreshed = true;
		return ListCpuQueries;
	}
	public override async Task<List<SqlQuery>> GetExpensiveReads()
	{
		try
		{
			ListReadsQueries = await Task.Run(async () =>
				await App.PriteZaServerProxy.Service.GetAzureDbExpensiveReadsAsync(AzureDb.ParentAzureServer.Name,AzureDb.Name).ConfigureAwait(false));
		}
		catch (Exception e)
		{
			_logger.Error(e);
		}

		HasExpensiveReadsRefreshed = true;
		return ListReadsQueries;
	}
}

#endregion

#region AzureDbQueriesDirectVM - for running via a direct connection
/// <summary>
/// Adds no members of its own; all its behavior comes from the base classes.
/// </summary>
public class AzureDbQueriesDirectVM : AzureDbQueriesDesktopBaseVM
{
	public AzureDbQueriesDirectVM(DesktopAzureDbVM sqlDbVM) : base(sqlDbVM)
	{
	}
}
#endregion
