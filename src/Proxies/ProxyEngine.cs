/*
 * Replaces plugin entities with proxy entities from the SPDSExtProxy extension, for example around
 * save and close commands, and restores them later. Start loads the extension and marks the engine
 * available. WrapAll collects entities that get an EntityWrapper outside external, dependent,
 * dynamic and proxy blocks. It swaps each one's object id with a new ProxyEnt and parks the
 * original inside an anonymous block tagged by xdata. UnwrapAll and UnwrapOnProxyResurrection swap
 * the ids back, erase the proxies, and erase proxy blocks left empty. Searches run in
 * OpenCloseTransactions, changes in regular transactions, and the loops trace per-object failures
 * and continue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;
using SpdsExtProxy;
using Telrarex.Entities;

namespace Telrarex.Proxies
{
	class ProxyEngine
	{
		/// <summary>
		/// Marker written as the second xdata value of each proxy block; IsProxyBlock compares
		/// against it to recognise these blocks.
		/// </summary>
		private static string _sProxyBlockName = "SPDSExt proxy block";

		// supported commands (by global name, uppercased)
		private static HashSet<string> _supportedCommandNames = new HashSet<string>
		{
			"QSAVE", "SAVE", "SAVEALL", "SAVEAS", "EXIT", "QUIT", "CLOSE", "CLOSEALL"
		};

		/// <summary>
		/// Loads SPDSExtProxy.dll from this assembly's folder, then enables the engine. A load
		/// failure is only traced and leaves IsAvailable false, so WrapAll and UnwrapAll then
		/// return false.
		/// </summary>
		internal static void Start()
		{
			if (IsAvailable)
				return;
			try
			{
				string proxyAssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\SPDSExtProxy.dll";
				Autodesk.AutoCAD.Runtime.ExtensionLoader.Load(proxyAssemblyPath);
				UnsafeStart();
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("SPDSExtProxy DBX failed:" + ex);
			}
		}
		internal static bool IsAvailable { get; private set; } = false;
		// called once the proxy DBX has been loaded
		static void UnsafeStart()
		{
			// The flag is set before ProxyEnt.FlushProxyEvents runs, and repeated calls return at
			// once.
			if (IsAvailable)
				return;
			IsAvailable = true;
			ProxyEnt.FlushProxyEvents();
		}
		// is command supported in terms of Proxy AutoSave
		internal static bool IsSupportedAutoSaveCommand(string GlobalCommandName)
		{
			// Null or empty names are rejected. Others are upper-cased invariantly, so "qsave"
			// matches QSAVE.
			if (string.IsNullOrEmpty(GlobalCommandName))
				return false;
			return _supportedCommandNames.Contains(GlobalCommandName.ToUpperInvariant());
		}
		// check user choice
		internal static bool IsAutoSaveProxies
		{
			get { return IsAvailable && Telrarex.Common.UserOptions.Instance.SaveProxyGraphics; }
		}
		// returns true if a proxy graphics block
		private static bool IsProxyBlock(BlockTableRecord btr)
		{
			// Only anonymous, local, non-dynamic blocks qualify. Their xdata must then hold at
			// least two values, with the second equal to the marker, in the layout
			// CreateProxyBlock writes.
			if (btr == null || btr.IsAnonymous == false || btr.IsFromExternalReference || btr.IsFromOverlayReference || btr.IsDependent || btr.IsDynamicBlock)
				return false;
			ResultBuffer rb = btr.GetXDataForApplication(Telrarex.TelrarexApp.AppName);
			if (rb != null)
			{
				var rbe = rb.GetEnumerator();
				if (rbe.MoveNext())
				{
					// The first value is the registered application name and is skipped.
					if (rbe.MoveNext())
					{
						if (rbe.Current.Value.ToString() == _sProxyBlockName)
							return true;
					}
				}
			}
			return false;
		}
		// returns list of object ids of proxy graphics blocks
		private static List<ObjectId> FindProxyBlocks(Database db, bool bOneIsEnough)
		{
			List<ObjectId> aProxyBlocks = new List<ObjectId>();
			if (db == null)
				return aProxyBlocks;
			// Read-only scan; Commit in finally closes the transaction even on the early return.
			OpenCloseTransaction t = new OpenCloseTransaction();
			try
			{
				BlockTable bt = t.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
				if (bt == null)
					return aProxyBlocks;
				foreach (ObjectId id in bt)
				{
					try
					{
						// A record that fails to open is traced and skipped, so one bad block does
						// not end the scan.
						BlockTableRecord btr = t.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
						if (IsProxyBlock(btr))
							aProxyBlocks.Add(id);
					}
					catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex.ToString()); }
				}
			}
			finally
			{
				t.Commit();
			}
			return aProxyBlocks;
		}
		// fresh BlockTableRecord for proxy graphics
		private static BlockTableRecord CreateProxyBlock()
		{
			BlockTableRecord btr = new BlockTableRecord();
			// The "*U" name makes the block anonymous, which IsProxyBlock requires.
			btr.Name = "*U";
			btr.XData = new ResultBuffer(
				new TypedValue((int)DxfCode.ExtendedDataRegAppName, Telrarex.TelrarexApp.AppName),
				new TypedValue((int)DxfCode.ExtendedDataAsciiString, _sProxyBlockName));
			return btr;
		}
		// returns list of entities of interest that are not proxies
		private static List<ObjectId> FindEntities4Wrap(Database db)
		{
			List<ObjectId> aEntIds = new List<ObjectId>();
			if (db == null)
				return aEntIds;
			OpenCloseTransaction t = new OpenCloseTransaction();
			try
			{
				BlockTable bt = t.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
				if (bt == null)
					return aEntIds;
				foreach (ObjectId id in bt)
				{
					try
					{
						BlockTableRecord btr = t.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
						if (btr == null)
							continue;
						// Proxy blocks are skipped so that originals already parked there are not
						// wrapped a second time.
						if (btr.IsFromExternalReference || btr.IsFromOverlayReference || btr.IsDynamicBlock || btr.IsDependent || IsProxyBlock(btr))
							continue;
						foreach (ObjectId objId in btr)
						{
							try
							{
								DBObject obj = t.GetObject(objId, OpenMode.ForRead);
								// Objects that get a non-null wrapper are collected. Any exception
								// while opening or wrapping skips the object without tracing.
								EntityWrapper ew = EntityWrapper.GetWrapper(obj as Entity);
								if (ew != null)
								{
									aEntIds.Add(objId);
								}
							}
							catch (Exception) { }
						}
					}
					catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex.ToString()); }
				}
			}
			finally
			{
				t.Commit();
			}
			return aEntIds;
		}
		// returns list of proxies
		private static List<ObjectId> FindProxies(Database db)
		{
			List<ObjectId> aEntIds = new List<ObjectId>();
			if (db == null)
				return aEntIds;
			// Proxies are recognised by the runtime class of the ObjectId, without opening each
			// entity.
			RXClass rxProxy = RXObject.GetClass(typeof(ProxyEnt));
			OpenCloseTransaction t = new OpenCloseTransaction();
			try
			{
				BlockTable bt = t.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
				if (bt == null)
					return aEntIds;
				foreach (ObjectId id in bt)
				{
					try
					{
						BlockTableRecord btr = t.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
						if (btr == null || btr.IsFromExternalReference || btr.IsFromOverlayReference || btr.IsDependent || btr.IsDynamicBlock)
							continue;
						foreach (ObjectId eid in btr)
						{
							if (eid.ObjectClass == rxProxy)
							{
								aEntIds.Add(eid);
							}
						}
					}
					catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex.ToString()); }
				}
			}
			finally
			{
				t.Commit();
			}
			return aEntIds;
		}
		// filters proxies out of the given ObjectIdCollection
		private static List<ObjectId> FilterProxies(ObjectIdCollection Ids)
		{
			List<ObjectId> aEntIds = new List<ObjectId>();
			RXClass rxProxy = RXObject.GetClass(typeof(ProxyEnt));
			foreach (ObjectId objId in Ids)
			{
				// Null ids are skipped before their class is read.
				if (!objId.IsNull && objId.ObjectClass == rxProxy)
				{
					aEntIds.Add(objId);
				}
			}
			return aEntIds;
		}
		// save entities to proxy graphics, seal them into anonymous block
		// clean up and return number of converted entities
		private static int Convert2Proxies(Database db, List<ObjectId> aEnts)
		{
			if (db == null || aEnts.Count <= 0)
				return 0;
			// collect proxy blocks
			// if not found create one
			ObjectId idProxyBlock = new Func<List<ObjectId>, ObjectId> ( (L) =>
			{return (L.Count > 0) ? L[0] : ObjectId.Null;} ).Invoke(FindProxyBlocks(db, true));
			int iNumSuccess = 0;
			// The proxy block id was resolved before this transaction. When none exists, a new
			// anonymous block is added and registered with the transaction.
			using (Transaction t = db.TransactionManager.StartTransaction())
			{
				BlockTableRecord proxyBlock = null;
				if (idProxyBlock.IsNull)
				{
					BlockTable bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForWrite);
					proxyBlock = CreateProxyBlock();
					idProxyBlock = bt.Add(proxyBlock);
					t.AddNewlyCreatedDBObject(proxyBlock, true);
				}
				else
				{
					proxyBlock = t.GetObject(idProxyBlock, OpenMode.ForWrite) as BlockTableRecord;
				}
				foreach (ObjectId idEnt in aEnts)
				{
					try
					{
						ProxyEnt p = new ProxyEnt();
						ObjectId idProxy = proxyBlock.AppendEntity(p);
						t.AddNewlyCreatedDBObject(p, true);
						// SwapIdWith exchanges the two object ids. MasterId is set beforehand to
						// idProxy because that is where the original ends up. For example, with
						// entity 5A in model space and new proxy 7C, the proxy becomes 5A with
						// MasterId 7C, and the entity becomes 7C inside the proxy block.
						p.MasterId = idProxy;
						p.MasterBlockId = idProxyBlock;
						p.SwapIdWith(idEnt, false, false);
						++iNumSuccess;
						// Opening idProxy now yields the original entity. Its general properties
						// are copied onto the proxy, and its graphics are flagged modified.
						Entity pInBTR = t.GetObject(idProxy, OpenMode.ForWrite) as Entity;
						p.SetPropertiesFrom(pInBTR);
						pInBTR.RecordGraphicsModified(true);
					}
					catch(Exception ex) { System.Diagnostics.Trace.WriteLine(ex); }
				}
				t.Commit();
			}
			System.Diagnostics.Trace.WriteLineIf(
				iNumSuccess < aEnts.Count,
				"Proxy wrapping of " + (aEnts.Count - iNumSuccess) + " entity(s) failed.");
			return iNumSuccess;
		}
		// unwrap proxies and cleanup blocks
		// with erase of unused proxy blocks
		// return number of converted entities
		private static int ConvertProxiesBack(Database db, List<ObjectId> aProxies)
		{
			if (db == null || aProxies.Count <= 0)
				return 0;
			int success = 0;
			HashSet<ObjectId> aProxyBlocks = new HashSet<ObjectId>();
			using (Transaction t = db.TransactionManager.StartTransaction())
			{
				foreach (ObjectId id in aProxies)
				{
					try
					{
						ProxyEnt px = t.GetObject(id, OpenMode.ForWrite) as ProxyEnt;
						if (px == null)
							continue;
						// The owning block is recorded even for proxies without a master, so it is
						// still checked for emptiness below.
						if (px.MasterBlockId.IsNull == false)
							aProxyBlocks.Add(px.MasterBlockId);
						// A proxy with no master has nothing to restore and is only erased.
						if (px.MasterId.IsNull)
						{
							px.Erase();
							continue;
						}
						// Swapping back gives the entity its original id again. The proxy, now at
						// the master id inside the proxy block, is then erased.
						px.SwapIdWith(px.MasterId, false, false);
						++success;
						px.Erase();
						// set modified flags on the restored entity so they are reset on close
						Entity pInBTR = t.GetObject(id, OpenMode.ForWrite) as Entity;
						pInBTR.RecordGraphicsModified(true);
					}
					catch(Exception ex) { System.Diagnostics.Trace.WriteLine(ex); }
				}
				// find all remaining/not used
				aProxyBlocks.UnionWith(FindProxyBlocks(db, false));
				// The set merges the blocks noted above with every proxy block in the drawing
				// without duplicates. Only blocks that still pass IsProxyBlock and hold no
				// entities are erased.
				foreach(ObjectId id in aProxyBlocks)
				{
					try
					{
						BlockTableRecord btr = t.GetObject(id, OpenMode.ForWrite) as BlockTableRecord;
						if (btr == null || !IsProxyBlock(btr))
							continue;
						// A block that still holds any entity, such as another parked original, is
						// kept.
						var e = btr.GetEnumerator();
						if (e != null && e.MoveNext())
							continue;
						btr.Erase();
					}
					catch(Exception ex) { System.Diagnostics.Trace.WriteLine(ex); }
				}
				t.Commit();
			}
			System.Diagnostics.Trace.WriteLineIf(
				success < aProxies.Count,
				"Proxy unwrapping of " + (aProxies.Count - success) + " entity(s) failed.");
			return success;
		}
		// wrap all for saving
		internal static bool WrapAll(Database db)
		{
			if (!IsAvailable)
				return false;
			try
			{
				// The converted count is discarded; true means only that no exception escaped the
				// search or the conversion.
				Convert2Proxies(db, FindEntities4Wrap(db));
			}
			catch(Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("SPDSExtProxy Wrapping failed:" + ex);
				return false;
			}
			return true;
		}
		// unwrap all after saving
		internal static bool UnwrapAll(Database db)
		{
			if (!IsAvailable)
				return false;
			try
			{
				// As with wrapping, the restored count is discarded and only an escaped exception
				// yields false.
				ConvertProxiesBack(db, FindProxies(db));
			}
			catch(Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("SPDSExtProxy unwrapping failed:" + ex);
				return false;
			}
			return true;
		}
		// undo command with proxy resurrection
		internal static void UnwrapOnProxyResurrection(Database db, ObjectIdCollection Ids)
		{
			try
			{
				// Only ids of the ProxyEnt class in the given collection are converted back;
				// exceptions are traced and not rethrown.
				List<ObjectId> aProxyIds = FilterProxies(Ids);
				if (aProxyIds.Count > 0)
					ConvertProxiesBack(db, aProxyIds);
			}
			catch(Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("SPDSExtProxy unwrapping failed:" + ex);
			}
		}
	}
}
