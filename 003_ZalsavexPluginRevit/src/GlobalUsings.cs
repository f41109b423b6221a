// The project-wide usings that seven 003 files (Managers/{DocumentStateManager, CategoriesStateManager,
// ImageTypeManager, SheetSetManager}.cs, Models/Sheets/*.cs) rely on: they have no using directives of their own.
global using System.Collections;
global using Autodesk.Revit.DB;
global using Microsoft.Extensions.DependencyInjection;
global using Microsoft.Extensions.Logging;
global using Zalsavex.Plugin.Core;
global using Zalsavex.Plugin.Core.Extensions;
global using Zalsavex.Plugin.Core.Streaming;
global using Zalsavex.Plugin.Revit.Models;
global using Zalsavex.Plugin.Revit.Transactions;
global using System.Diagnostics.CodeAnalysis;
global using Zalsavex.Plugin.Revit.Extracting.Services;
global using Zalsavex.Plugin.Core.Models.Domain;
global using Zalsavex.Plugin.Resources;
global using Zalsavex.Plugin.Revit.Extensions;
global using Zalsavex.Plugin.UI.ViewModels;
