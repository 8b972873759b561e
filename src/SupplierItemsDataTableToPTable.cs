/*
 * Imports a DataTable of supplier item rows into an in-memory PTable of supplier items and writes
 * the result back, all inside one ReadCommitted transaction. ImportDataTable first stores the
 * settings, converter, statistics, invoker and base feature in fields that the later steps read,
 * so it must run before any of them. It then runs a fixed pipeline: pre-validation, column
 * mapping, lookup of existing item ids by supplier compound key, loading of those items, applying
 * every cell, mandatory-value checks, status changes, auto-accepting items and values onto
 * standard items, writing the tables, and uploading and copying binaries. Rows for keys not found
 * in the database get negative item ids, which are resolved to real ids when the tables are
 * written. Any exception rolls the transaction back and is rethrown; a completion checkpoint is
 * recorded on both paths.
 */
using Renraro.Api.PTableCopy;
using Renraro.CommonImportExport;
using Renraro.CommonSuplierItemsImporterExporter;
using Renraro.Data;
using Renraro.ImporterCommon;
using Renraro.ImporterCommon.Statistics;
using Renraro.ImporterSupplierItems.Statistics;
using Renraro.Model;
using Renraro.Model.Binaries;
using Renraro.Model.ImporterCommon;
using Renraro.Model.ImporterExporterCommon;
using Renraro.Model.ImporterStandardItems;
using Renraro.Model.ImporterSupplierItems;
using Renraro.Model.SupplierPortal;
using Renraro.Security;
using Renraro.SupplierItemCommand;
using Pims;
using Pims.Api;
using Pims.Api.Queries;
using Pims.Dal;
using Pims.Dal.Stats;
using Pims.Dal.Update;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Renraro.ImporterSupplierItems
{
  /// <summary>
  /// Subclass of CommonDataTableToPTable that adds the supplier-item rules: it narrows the base
  /// class's settings and statistics to supplier types and overrides binary handling so that file
  /// cells are resolved against the zip container. Each ImportDataTable call overwrites the
  /// per-import fields, so concurrent calls on one instance would share that state.
  /// </summary>
  public class SupplierItemsDataTableToPTable : CommonDataTableToPTable
  {
    /*
    General Supplier Portal settings, which are cached object. We consider it read-only
    */
    private readonly ISupplierPortalGeneralSettings _supplierPortal = null;
    /// <summary>
    /// Typed view over the base class's settings field. The getter uses 'as', so it yields null
    /// when the base field holds another settings type. ImportDataTable sets it before any step
    /// reads it.
    /// </summary>
    private IImportSupplierItemsSettings _settings
    {
      get => base._settings as IImportSupplierItemsSettings;
      set => base._settings = value;
    }

    /// <summary>
    /// Same pattern for statistics. Every CheckPoint_ call in this class goes through this cast, so
    /// a statistics object of another type in the base field would make those calls hit null.
    /// </summary>
    private ISupplierItemsStatistics _statistics
    {
      get => base._statistics as ISupplierItemsStatistics;
      set => base._statistics = value;
    }

    /// <summary>
    /// Null means the import has no file archive. shouldBinaryFeaturesBeIgnored then returns true,
    /// and binary columns are skipped unless the cell asks for deletion.
    /// </summary>
    private ZipBinaryContainer _zipBinaryContainer = null;

    /// <summary>
    /// Both are resolved at the start of ImportDataTable from settings.BaseFeatureName. Later steps
    /// use the exposure to find the key, category and identifier features, so these fields must be
    /// set before those steps run.
    /// </summary>
    private ICFeature _baseFeature = null;
    private ISupplierPortalExposedBaseFeature _exposedBaseFeature = null;
    private IOrganizationsDb _organizationsDb = null;
    private IOrganizationLanguagesDb _organizationLanguagesDb = null;

    /// <summary>
    /// Only the cached portal settings and the two DAL objects are taken here; everything that
    /// belongs to a single import is assigned in ImportDataTable.
    /// </summary>
    public SupplierItemsDataTableToPTable(ISesInfo sesInfo) : base(ImportKind.SupplierItems, sesInfo)
    {
      var dal = sesInfo.DAL;
      _supplierPortal = _cache.SupplierPortal.Get();
      _organizationsDb = dal.Organizations;
      _organizationLanguagesDb = dal.OrganizationLanguages;
    }


    /// <summary>
    /// The order of the steps below matters: each step consumes containers produced by earlier ones
    /// through out parameters, and several of them change the same supplierItemsPTable in place.
    /// The method returns the ids of the supplier items and standard items that were inserted.
    /// </summary>
    public async Task<ImporterSupplierItemsResult> ImportDataTable(DataTable importDataTable, ZipBinaryContainer binaryContainer,
      ImportSupplierItemsSettings settings, Invoker invoker, ISupplierItemsStatistics statistics)
    {
      _zipBinaryContainer = binaryContainer;
      _settings = settings;
      _converter = new SupplierItemsTypesConverter(_settings);
      _statistics = statistics;
      _invoker = invoker;
      // Both this field and the binary copy below receive CancellationToken.None, so no step here
      // can be cancelled through a token.
      _cancellationToken = CancellationToken.None;

      // Resolved before the connection is opened, because the pre-validation lambdas and the key
      // lookups need the feature ID and the exposed base feature.
      _baseFeature = _cache.Features.GetCFeatureByNameOrId(settings.BaseFeatureName);
      _exposedBaseFeature = _cache.SupplierPortalExposedBaseFeatures.GetByBaseFeatureId(_baseFeature.ID);

      Exception exceptionCaught = null;
      ImporterSupplierItemsResult result = null;

      base.doImport();

      // One connection and one transaction cover every read and write below. Commit happens only
      // after binaries are copied, so a failure in any step rolls back the database work done in
      // this method.
      using (var dbu = new DbUtils(_sesInfo.ConnectionStringSettings, settings.CommandTimeout))
      {
        var trans = dbu.OpenConnection(IsolationLevel.ReadCommitted, _sesInfo.CommonUserInfo.UserId);
        try
        {
          // tableDal is built on this dbu, so its queries run on the open connection with trans.
          // binaries is handed to the cell-applying step, the upload and the binary copies.
          var tableDal = new Table(_sesInfo, dbu);
          var binaries = new Binaries(_sesInfo);

          /*
          Doing pre-validation
          */
          ValidateDataTable.PreValidateImportedData(_exposedBaseFeature,
            supplierItemId => getSupplierItemIdentifierValue(_commonUserInfo.OrganizationUserInfo.OrganizationExtended,
              _baseFeature, supplierItemId, tableDal, trans),
            supplierIdentifiers =>
            {
              // Receives the supplier identifiers found during pre-validation and builds the
              // OrganizationContainer that later steps use to map an identifier to its
              // organization. SupplierIdentifierFeatureId.Value throws if the portal settings have
              // no identifier feature.
              var supplierIdentifierCFeature = _cache.Features.GetByID(_supplierPortal.SupplierIdentifierFeatureId.Value);
              return OrganizationContainerHelper.GetOrganizationContainer(tableDal, trans, _cache,
                supplierIdentifierCFeature, _baseFeature, supplierIdentifiers);
            },
            _cache, _commonUserInfo, importDataTable,
            _invoker, _settings, _converter, _statistics, trans,
            out OrganizationContainer organizationContainer);

          //Creating ColumnMaping
          _commonColumnMapping = new SupplierColumnMappingContainer(importDataTable, _featureCache,
            _baseFeature.Name);

          // The feature-name/language pairs from the column headers drive both the category
          // resolution and the languages requested when the existing items are loaded.
          var baseFeatureNameLanguageExtensions = _commonColumnMapping.GetAllFeatureNameLanguageExts();

          //Analyze import excel for number of items to process
          ItemCountEvaluater itemCountEvaluater = getItemCountEvaluater(trans, tableDal, importDataTable);

          //Resolving Hierarchical Categories
          SelectableFeatureContainer selectableFeatureContainer = getSelectableFeatureContainer(itemCountEvaluater,
            importDataTable, baseFeatureNameLanguageExtensions, _baseFeature, trans, tableDal);

          //Fetching all existing ids.
          var keyItemIdContainer = getKeyItemIdContainer(importDataTable, organizationContainer, tableDal, trans,
            out var supplierIdentifierKeysContainer);

          /* Load initial data into PTable for all organizations */
          var distinctLanguages =
            FeatureNameLanguageUtil.GetDistinctLanguagesFromFeatureNameLanguages(baseFeatureNameLanguageExtensions);
          // Only items whose compound keys already exist in the database are loaded here. Rows for
          // unknown keys are added during the apply step with negative ids.
          IPTable supplierItemsPTable =
            loadInitialDataInPTable(distinctLanguages, keyItemIdContainer.GetItemIds(), tableDal, trans);

          /*Applying data from import Excel sheet*/
          applyImportDataTableToSupplierPTable(supplierItemsPTable, importDataTable,
            keyItemIdContainer, selectableFeatureContainer, organizationContainer, binaries,
            out NegativeItemIdsToKeyContainer<SupplierCompoundKey> negativeItemIdsToKeyContainer,
            out ModifiedItemsContainer modifiedItemsContainer);

          // Runs after every cell has been applied, so a new item is judged on its complete set of
          // values rather than cell by cell.
          validateDataInSupplierPTable(supplierItemsPTable, _settings.MandatoryValuesHandling,
            negativeItemIdsToKeyContainer, supplierIdentifierKeysContainer);

          // New rows are those with a negative ItemID. Existing items keep their status here.
          setStatusToSubmittedIfWantedForNewItemsInSupplierPTable(supplierItemsPTable);

          /*
          This should be done before running 'DoAcceptValues' in 'AcceptValuesHelper'
          */
          setAllSpecStatusesForModifiedSpecsToAwaitsOwnerForAllLinkedItems(supplierItemsPTable,
            modifiedItemsContainer);

          // Returns a PTable of linked standard items carrying accepted values, or null when no
          // auto-accept command applies. writePTablesToDatabase receives it either way.
          PTable autoAcceptedValuesOnAlreadyLinked = doAutoAcceptValuesForAlreadyLinkedItems(supplierItemsPTable,
            modifiedItemsContainer, tableDal, trans,
            out BinaryIdPairContainer autoAcceptedValuesOnAlreadyLinkedBinaryIdPairContainer);

          // Creates standard items for supplier items that matched nothing and returns them as a
          // PTable, or null. The out containers are also null when auto-accepting items does not
          // apply; changeIdPairContainer feeds the next two steps.
          var autoAcceptedItems = doAutoAcceptNotMatchedItems(supplierItemsPTable, supplierIdentifierKeysContainer,
            tableDal, trans,
            out BinaryIdPairContainer autoAcceptedItemsBinaryIdPairs,
            out SupplierToStandardItemIdMap supplierIdToStandardItemIdMap,
            out ChangeIdPairContainer changeIdPairContainer);

          // Sets link ids from the change pairs before values are accepted on key-matched items,
          // so those rows carry their standard item link afterwards.
          SetLinkItemIdOnSupplierItems(supplierItemsPTable, changeIdPairContainer);

          // Returns null when there are no change pairs or no auto-accept values command for the
          // matched rows.
          var autoAcceptValuesOnAutoAcceptedItems = acceptValuesOnMatchedStandardItems(changeIdPairContainer,
            supplierItemsPTable, modifiedItemsContainer,
            tableDal, trans,
            out BinaryIdPairContainer linkedMatchedAutoAcceptedValuesBinaryIdPairs);

          /*Write to Database*/
          writePTablesToDatabase(supplierItemsPTable, autoAcceptedItems, autoAcceptedValuesOnAlreadyLinked,
            autoAcceptValuesOnAutoAcceptedItems, supplierIdToStandardItemIdMap,
            out List<int> supplierItemIdsInserted,
            out List<int> standardItemIdsInserted, tableDal, trans);

          // Receives both the archive and the binaries object, with the same transaction, so the
          // upload is part of the commit or rollback below.
          uploadBinaries(binaryContainer, binaries, trans);


          // Any of the three containers may be null because each producing step starts with null;
          // copyBinaryIdPairListAsync skips null entries and the count treats them as zero.
          await copyAutoAcceptedBinariesInDatabaseAsync(new List<BinaryIdPairContainer>
            {
              autoAcceptedValuesOnAlreadyLinkedBinaryIdPairContainer,
              autoAcceptedItemsBinaryIdPairs,
              linkedMatchedAutoAcceptedValuesBinaryIdPairs
            }, binaries,
            trans, CancellationToken.None);

          // Commit is the last database action; everything before it, including binary copies, is
          // undone by the rollback if it is not reached.
          trans.Commit();

          // result is assigned only on success, so complete receives a null result together with
          // the exception on the failure path.
          result = new ImporterSupplierItemsResult(supplierItemIdsInserted, standardItemIdsInserted);
          return result;

        }
        catch (Exception e)
        {
          // The rollback runs before the rethrow, and the finally block still runs afterwards to
          // record completion and close the connection.
          trans.Rollback();
          exceptionCaught = e;
          // A bare throw keeps the original stack trace for the caller.
          throw;
        }
        finally
        {
          // Runs on both paths: after success with a result and a null exception, and after
          // failure with a null result and the caught exception.
          complete(result, exceptionCaught);
          dbu.CloseConnection();
        }
      }
    }

    /// <summary>
    /// Copies each container's pairs in turn and then reports the total pair count, with null
    /// containers counting as zero. For example, containers holding 2 pairs, null and 3 pairs
    /// report 5.
    /// </summary>
    private async Task copyAutoAcceptedBinariesInDatabaseAsync(List<BinaryIdPairContainer> binaryIdPairContainers,
      IBinaries binaries,
      IDbTransaction trans, CancellationToken cancellationToken)
    {
      await copyAutoAcceptedBinaryListsAsync(binaryIdPairContainers, binaries, trans, cancellationToken);
      var noOfCopied = binaryIdPairContainers.Select(bpc => bpc?.Count() ?? 0).Sum();
      _statistics.CheckPoint_CopyAutoAcceptedBinaries(noOfCopied);
    }

    /// <summary>
    /// Passes default(OperatingMode) as the mode and the base class's _importPhase, so the
    /// statistics learn how far the import got when it failed.
    /// </summary>
    private void complete(ImporterSupplierItemsResult result, Exception exceptionCaught)
    {
      _statistics.CheckPoint_Completed(default(OperatingMode), result, exceptionCaught, _importPhase);
    }

    /*Steps in ImportSupplierItems*/


    #region ImporterSupplierItems Methods

    private void SetLinkItemIdOnSupplierItems(IPTable supplierItemsPTable,
      ChangeIdPairContainer changeIdPairContainer)
    {
      // itemsUpdated comes back from the helper and is only reported here; the rows are changed in
      // place in supplierItemsPTable.
      AcceptItemsHelper.SetLinkItemIdOnSupplierItems(supplierItemsPTable, changeIdPairContainer, out var itemsUpdated);
      _statistics.CheckPoint_SetLinkItemIdOnSupplierItems(itemsUpdated);
    }

    /// <summary>
    /// Keeps only the change pairs of kind OnKeyMatchedItem and takes the supplier rows with those
    /// ids. It then asks the factory for an auto-accept values command. If a command is returned,
    /// it fetches the matched standard items and copies the accepted values onto them. The standard
    /// PTable is returned for writing, or null when the container is null or no command applies.
    /// </summary>
    private PTable acceptValuesOnMatchedStandardItems(ChangeIdPairContainer changeIdPairContainer, IPTable supplierItemsPTable,
      ModifiedItemsContainer modifiedItemsContainer, ITable tableDal, IDbTransaction trans,
      out BinaryIdPairContainer linkedMatchedAutoAcceptedValuesBinaryIdPairs)
    {
      PTable standardItemsPTable = null;
      linkedMatchedAutoAcceptedValuesBinaryIdPairs = null;
      if (changeIdPairContainer != null)
      {
        var matchedChangeIdPairs =
          changeIdPairContainer.Where(cidp => cidp.ItemIdPairKind == ItemIdPairKind.OnKeyMatchedItem);

        // DistinctList removes repeated supplier ids before each table row is tested against it.
        var matchedSupplierItemIds = new DistinctList<int>(matchedChangeIdPairs.Select(cidp => cidp.SupplierItemId));
        var supplierItemRows =
          supplierItemsPTable.Rows.Where(r => matchedSupplierItemIds.Contains(r.ItemID)).ToList();
        var isAutoAcceptValues = shouldAutoAcceptValues(supplierItemRows, modifiedItemsContainer,
          out var autoAcceptValuesCommand);

        if (isAutoAcceptValues)
        {
          // StandardItemId.Value throws if a key-matched pair carries no standard item id.
          var standardItemIds = matchedChangeIdPairs.Select(cidp => cidp.StandardItemId.Value).ToList();
          standardItemsPTable = MatchItemsHelper.FetchStandardItemsMatchingItemIds(tableDal, trans,
            _exposedBaseFeature, autoAcceptValuesCommand, standardItemIds);

          _statistics.CheckPoint_FetchMatchingStandardItemsMatchingItemIds(standardItemIds.Count);

          AcceptValuesHelper.DoAcceptValues(autoAcceptValuesCommand,
            supplierItemsPTable, standardItemsPTable, InitiateKind.Import,
            out linkedMatchedAutoAcceptedValuesBinaryIdPairs, out AcceptValuesCounters autoAcceptValuesCounters);

          _statistics.CheckPoint_AutoAcceptValuesKeyMatchingStandardItems(standardItemIds.Count(),
            autoAcceptValuesCounters.ValueSinglesCopied, autoAcceptValuesCounters.ValuesDeleted);
        }
      }
      return standardItemsPTable;
    }

    /// <summary>
    /// Fetches standard items matching the supplier identifiers and keys, pairs them with supplier
    /// items, builds a PTable of new standard items for the unmatched supplier items, and marks
    /// key-matched items with differing specs. Two matching conflicts are rethrown as import
    /// exceptions carrying the sheet row index of the offending compound key.
    /// </summary>
    private PTable doAutoAcceptNotMatchedItems(IPTable supplierItemsPTable, SupplierIdentifierKeysContainer supplierIdentifierKeysContainer, ITable tableDal, IDbTransaction trans,
      out BinaryIdPairContainer autoAcceptedItemsBinaryIdPairs,
      out SupplierToStandardItemIdMap supplierIdToStandardItemIdMap,
      out ChangeIdPairContainer changeIdPairContainer)
    {
      PTable standardNotMatchedItemsPTable = null;
      autoAcceptedItemsBinaryIdPairs = null;
      supplierIdToStandardItemIdMap = null;
      changeIdPairContainer = null;
      // The out value is the auto-accept item command from shouldAutoAcceptItems, despite its
      // name. It is null whenever this branch is skipped.
      if (shouldAutoAcceptItems(_settings.WantedNewItemStatus, supplierItemsPTable, out var commonOrganizationsKeys))
      {
        // Groups the supplier table's compound keys by organization, so the fetch below can match
        // by supplier identifier and key together.
        var organizationsKeysContainer = OrganizationHelper.GetOrganizationKeysContainer(
          _exposedBaseFeature, supplierItemsPTable,
          _organizationsDb, SupplierRowsToMatch.Story);
        try
        {
          var standardItems = MatchItemsHelper.FetchStandardItemsMatchingSupplierIdentifierAndKey(tableDal, trans,
            _supplierPortal, _exposedBaseFeature, organizationsKeysContainer);

          _statistics.CheckPoint_FetchMatchingStandardItemsMatchingSupplierIdentifierAndKey(
            organizationsKeysContainer.OrganizationCount, organizationsKeysContainer.SupplierCompoundKeyCount,
            standardItems.Rows.Count());

          MatchItemsHelper.ConstructContainerClasses(_supplierPortal, _exposedBaseFeature, supplierItemsPTable,
            organizationsKeysContainer, standardItems,
            out changeIdPairContainer, out ItemsMatchedContainer itemsMatchedContainer);

          // Every supplier column except the supplier identifier feature is compared when
          // key-matched items are checked for differing specs.
          var supplierItemFeatures = supplierItemsPTable.Columns
            .Where(c => c.ID != _supplierPortal.SupplierIdentifierFeatureId)
            .ToList();

          standardNotMatchedItemsPTable = AcceptItemsHelper.CreatePTableWithStandardItemsNotMatched(_sesInfo,
            supplierItemsPTable, commonOrganizationsKeys, organizationsKeysContainer,
            itemsMatchedContainer, out autoAcceptedItemsBinaryIdPairs,
            out supplierIdToStandardItemIdMap,
            out AcceptItemsCounters acceptItemsCounters);

          AcceptItemsHelper.SetSpecStatusToAwaitOwnerOnKeyMatchedItemsToDifferingSpecs(_sesInfo, supplierItemsPTable,
            commonOrganizationsKeys, changeIdPairContainer,
            supplierItemFeatures, trans);

          _statistics.CheckPoint_CreatePTableWithStandardItemsNotMatched(acceptItemsCounters.ItemsCreated,
            acceptItemsCounters.ValueSinglesCopied);
        }
        catch (SupplierCompoundKeyFoundOnMultipleStandardItems e)
        {
          // Turns the compound key from the helper's exception back into the sheet row that
          // produced it, so the user-facing error points at that row.
          var rowIndex = supplierIdentifierKeysContainer.GetRowIndexForSupplierCompoundKey(e.SupplierCompoundKey);
          throw new PImportSupplierCompoundKeyFoundOnMultipleStandardItems(e.Message,
            rowIndex, e.SupplierCompoundKey);
        }
        catch (SupplierFoundMatchingStandardItemLinkedToAnotherSupplierItem e)
        {
          var rowIndex =
            supplierIdentifierKeysContainer.GetRowIndexForSupplierCompoundKey(e.SupplierCompoundKeyMatching);
          throw new PImportFoundMatchingStandardItemLinkedToAnotherSupplierItem(e.Message,
            rowIndex, e.SupplierCompoundKeyMatching, e.MatchingLinkedStandardItemId,
            e.MatchingStandarItemValue, e.AlreadyLinkedSupplierItemId,
            e.SupplierCompoundKeyOnLinkedSupplierItem);
        }
      }
      return standardNotMatchedItemsPTable;
    }

    /// <summary>
    /// Only a wanted new-item status of Submitted leads to the factory being asked. Any other
    /// status gives a null command and false.
    /// </summary>
    private bool shouldAutoAcceptItems(SupplierItemStatus wantedNewItemStatus, IPTable supplierItemsPTable, out SupplierItemCommand.SupplierItemCommand supplierItemCommand)
    {
      supplierItemCommand = wantedNewItemStatus != SupplierItemStatus.Submitted 
        ? null
        : SupplierCommandAutoAcceptFactory.GetAutoAcceptItemSupplierItemCommandFromSupplierPTable(_cache, supplierItemsPTable);
      return supplierItemCommand != null;
    }


    /// <summary>
    /// Considers only supplier rows that already have a link. At this point in ImportDataTable,
    /// SetLinkItemIdOnSupplierItems has not yet run. The standard item ids are the LinkItemId
    /// values of those rows that the command involves.
    /// </summary>
    private PTable doAutoAcceptValuesForAlreadyLinkedItems(IPTable supplierItemsPTable,
      ModifiedItemsContainer modifiedItemsContainer, ITable tableDal, IDbTransaction trans,
      out BinaryIdPairContainer autoAcceptedValuesBinaryIdPairContainer)
    {
      PTable standardItemsPTable = null;
      autoAcceptedValuesBinaryIdPairContainer = null;

      var supplierRows = supplierItemsPTable.Rows.Where(r => r.HasLinkItemId).ToList();

      var isAutoAcceptValues = shouldAutoAcceptValues(supplierRows, modifiedItemsContainer,
        out var autoAcceptValuesCommand);

      if (isAutoAcceptValues)
      {
        // Rows with a link but not involved in the command are left out, so only their standard
        // items are fetched and updated.
        var standardItemIds = supplierRows.Where(r => autoAcceptValuesCommand.IsItemIdInvolved(r.ItemID))
          .Select(r => r.LinkItemId.Value).ToList();
        standardItemsPTable = MatchItemsHelper.FetchStandardItemsMatchingItemIds(tableDal, trans,
          _exposedBaseFeature, autoAcceptValuesCommand, standardItemIds);

        _statistics.CheckPoint_FetchLinkedStandardItems(standardItemIds.Count);

        AcceptValuesHelper.DoAcceptValues(autoAcceptValuesCommand, supplierItemsPTable,
          standardItemsPTable, InitiateKind.Import, out autoAcceptedValuesBinaryIdPairContainer,
          out AcceptValuesCounters autoAcceptValuesCounters);

        _statistics.CheckPoint_AutoAcceptValuesAlreadyLinkedItems(autoAcceptValuesCounters.ValueSinglesCopied,
          autoAcceptValuesCounters.ValuesDeleted);
      }

      return standardItemsPTable;
    }


    /// <summary>
    /// The factory decides from the given rows, their modified values and LockedItemHandling
    /// whether values should be auto-accepted. A null command means no, and the out value is then
    /// null.
    /// </summary>
    private bool shouldAutoAcceptValues(List<PRow> supplierRows, ModifiedItemsContainer modifiedItemsContainer, out SupplierItemCommand.SupplierItemCommand supplierItemCommand)
    {
      supplierItemCommand = SupplierCommandAutoAcceptFactory.GetAutoAcceptValuesSupplierItemCommandFromUpdatedItems(_cache,
        supplierRows, modifiedItemsContainer,
        _settings.LockedItemHandling);
      return supplierItemCommand != null;
    }

    #endregion
    #region Private Methods

    /// <summary>
    /// Builds a map from each compound key in the sheet to the id of the existing item that has it.
    /// It reads the keys of all rows, then runs one query per supplier identifier for that
    /// identifier's keys and adds every key found. Keys found on more than one item throw in
    /// addFoundKeysToContainer.
    /// </summary>
    private KeyItemIdContainer<SupplierCompoundKey> getKeyItemIdContainer(DataTable importDataTable,
      OrganizationContainer organizationContainer, ITable tableDal, IDbTransaction trans,
      out SupplierIdentifierKeysContainer supplierIdentifierKeysContainer)
    {
      var keyItemIdContainer = new KeyItemIdContainer<SupplierCompoundKey>
        (new SupplierCompoundKeyEqualityComparer());

      var keyCFeature = _cache.Features.GetByID(_exposedBaseFeature.KeyFeatureId.Value);

      // rowIndex advances each time the lazy Select produces an element, so the first data row
      // gets index 1 and later rows follow in table order.
      var rowIndex = 1;
      var supplierCompoundKeys = importDataTable.Rows.Cast<DataRow>().Select(r =>
        SupplierCompoundKeyHelper.GetSupplierCompoundKeyFromDataRow(r,
          _converter, rowIndex++));

      supplierIdentifierKeysContainer = new SupplierIdentifierKeysContainer(supplierCompoundKeys);

      foreach (var identifierValue in supplierIdentifierKeysContainer)
      {
        // The identifier must be known to organizationContainer, which was built from the sheet's
        // identifiers during pre-validation.
        var organization = organizationContainer.GetOrganization(identifierValue);
        var q = ImportQueryUtil.GetQueryToGetItemIdsFromSupplierIdAndKeys
          (organization.Id.Value, _baseFeature.Name,
            keyCFeature.Name, supplierIdentifierKeysContainer.GetSupplierKeysForIdentifier(identifierValue));


        // Runs with security bypassed and on the import transaction, so the key lookup sees
        // uncommitted work from this import.
        var supplierWithKeysPTable = tableDal.ExecuteQuery(new PXmlQuery(q), SecurityHandling.Bypassed, trans);

        addFoundKeysToContainer(keyCFeature, identifierValue, organization, supplierWithKeysPTable,
          keyItemIdContainer);

      }

      _statistics.CheckPoint_ReadItemsForSupplierCompoundKeys(supplierIdentifierKeysContainer.NoOfSuppliers,
        supplierIdentifierKeysContainer.NoOfSupplierCompoundKeys, keyItemIdContainer.NoOfItems);
      return keyItemIdContainer;
    }



    /// <summary>
    /// Queries the exposed and item-dependent features for the given item ids and languages. The
    /// value count reported to statistics uses only the first language, or the literal "NoLanguage"
    /// when no language was mapped.
    /// </summary>
    private IPTable loadInitialDataInPTable(IEnumerable<string> languages, IEnumerable<int> itemIds,
      ITable tableDal, IDbTransaction trans)
    {
      var supplierKeyCFeature = _cache.Features.GetByID(_exposedBaseFeature.KeyFeatureId.Value);
      var xmlQuery = ImportQueryUtil.GetExposedAndItemDependentFeaturesForSupplierItems(_cache,
        _baseFeature, supplierKeyCFeature, languages, itemIds);

      var pTable = tableDal.ExecuteQuery(new PXmlQuery(xmlQuery), SecurityHandling.Bypassed, trans);

      _statistics.CheckPoint_ReadCurrentItemsIntoPTable(itemIds.Count(), pTable.Rows.Count(),
        pTable.GetNumberOfValueSinglesInTable(languages.FirstOrDefault() ?? "NoLanguage"));

      return pTable;
    }

    /// <summary>
    /// Applies every sheet cell to the supplier PTable. For each row it finds or creates the item,
    /// skips or rejects locked items, and then for each feature column deletes, validates and
    /// assigns the value. Changes are recorded per item in modifiedItemsContainer. New rows get
    /// negative ids recorded in negativeItemIdsToKeyContainer, and the counters feed one statistics
    /// checkpoint at the end.
    /// </summary>
    private void applyImportDataTableToSupplierPTable(IPTable pTable,
      DataTable importDataTable, KeyItemIdContainer<SupplierCompoundKey> keyItemIdContainer,
      SelectableFeatureContainer selectableFeatureContainer, OrganizationContainer organizationContainer,
      IBinaries binaries,
      out NegativeItemIdsToKeyContainer<SupplierCompoundKey> negativeItemIdsToKeyContainer,
      out ModifiedItemsContainer modifiedItemsContainer)
    {

      // Wraps the cached base feature with an empty list, which AddNewRow and the creation-right
      // check receive.
      var baseFeature = new Pims.Api.Feature(_baseFeature, new List<string>());

      var hierarchyCategoryFeature = pTable.SesInfo.Cache.Features.GetByID(_exposedBaseFeature.CategoryFeatureId.Value);
      ItemsAndSpecsCounters itemAndSpecsCounters = new ItemsAndSpecsCounters();

      negativeItemIdsToKeyContainer = new NegativeItemIdsToKeyContainer<SupplierCompoundKey>();
      modifiedItemsContainer = new ModifiedItemsContainer();

      var valueModifiedChecker = new ValueModifiedChecker(binaries);

      // The licence limit is checked once, before any rows are added. The increments that
      // findOrCreateRow makes for new rows are not checked again in this method.
      var supplierItemCount = getInitialSupplierItemCount(_sesInfo.DAL.Table.DBU);

      throwIfSupplierItemCountExceeded(_sesInfo.License, supplierItemCount);

      // rowNo counts data rows from 1 and advances on every path, including skipped locked rows,
      // so cells and error messages name the matching sheet row.
      int rowNo = 1;
      // EndUpdate sits in the finally block, so the table leaves update mode even when a cell
      // throws.
      pTable.BeginUpdate();
      try
      {
        foreach (DataRow dataRow in importDataTable.Rows)
        {
          var key = SupplierCompoundKeyHelper.GetSupplierCompoundKeyFromDataRow(dataRow, _converter, rowNo);
          // Null for keys that had no item in the database; findOrCreateRow then adds a new row.
          var itemId = keyItemIdContainer.GetItemId(key);


          var organization = organizationContainer.GetOrganization(key.Identifier);
          var supplierId = organization.Id.Value;

          var pRow = findOrCreateRow(supplierId, pTable, baseFeature, itemId, rowNo, key,
            negativeItemIdsToKeyContainer,
            ref supplierItemCount);


          if (!doImportRowAccordingToLocking(pRow, rowNo, key))
          {
            rowNo++;
            continue;
          }

          // columnNo starts at 1 and increments on every skip path as well, so each Cell carries
          // the sheet's column position.
          int columnNo = 1;
          foreach (var column in importDataTable.Columns.Cast<DataColumn>())
          {
            if (!CommonImportExportUtil.IsColumnNameReferringAFeature(column.ColumnName))
            {
              columnNo++;
              continue;
            }

            var cellValue = dataRow[column];
            // An empty cell under keep-values handling is skipped before anything else, so the
            // stored value stays and nothing is recorded as modified.
            if (TypeConversionUtil.IsImportValueIsEmptyAndEmptyCellHandlingIsKeepValues
              (cellValue, _settings.EmptyCellHandling))
            {
              columnNo++;
              continue;
            }

            var cell = new Cell(columnNo, rowNo, CellKind.Any);

            var featureNameLanguage = _commonColumnMapping.GetFeatureNameLanguageExtFromColumnName
              (column.ColumnName, BehaviorIfNotFound.ThrowError);

            var feature = pTable.Columns.GetFeature(featureNameLanguage.Name);


            // A binary cell that asks for deletion is still processed when there is no archive.
            // Any other binary cell is then skipped.
            bool isDeleteSpec = feature.IsBinary && TypeConversionUtil.IsCurrentValueToBeDeleted(cellValue, _settings.EmptyCellHandling);

            if (feature.IsBinary && shouldBinaryFeaturesBeIgnored() && !isDeleteSpec)
            {
              columnNo++;
              continue;
            }

            // For existing items, the columns of the supplier compound key are never overwritten.
            // New rows have negative ids and do take them, so their key gets stored.
            if (pRow.ItemID >= 0)
            {
              var isSupplierKey = SupplierPortalUtil.IsSupplierCompoundKeyFeatureName(_exposedBaseFeature, _supplierPortal, feature.ID);
              if (isSupplierKey)
              {
                columnNo++;
                continue;
              }
            }

            var language = featureNameLanguage.Language;

            // currentValueSingleCount stays 0 when the first lookup finds no value for this
            // feature and language. The delete and update counters then treat the cell as acting
            // on an empty value.
            var currentValueSingleCount = 0;
            var valueToAssignTo = pRow.GetValue(feature, false, language);
            if (valueToAssignTo == null)
              valueToAssignTo = pRow.GetValue(feature, true, language);
            else
              currentValueSingleCount =
                getValueSingleCount(valueToAssignTo, language);

            Updated modified;
            List<ValueSingle> modifiedValueSingles;

            // The delete path covers two cases. Either the cell means delete under
            // EmptyCellHandling, or the feature is a TriStateBoolean that does not allow the
            // tri-state and the cell reads false, so false clears the value instead of storing it.
            // Because && binds tighter than ||, the second case is the whole && chain.
            if (TypeConversionUtil.IsCurrentValueToBeDeleted(cellValue, _settings.EmptyCellHandling) ||
                feature.DataType == Model.DataType.TriStateBoolean &&
                !feature.AllowTriStateBoolean && TypeConversionUtil.IsFalse(cellValue, cell))
            {
              modified = deleteValue(valueToAssignTo, pRow, feature, language,
                out modifiedValueSingles);
              updateSpecDeleteCounters(itemAndSpecsCounters, currentValueSingleCount, modified);
            }
            else
            {
              var importValues = TypeConversionUtil.GetCellValueAsImportValues
                (cellValue, featureNameLanguage, feature.DataType,
                  FeatureUtil.GetMultiValueHierarchyKind(feature), _converter, cell, out var lookupKind);

              // When explicit validation fails, the cell counts as unchanged with an empty change
              // list, and the loop moves on to the next column.
              if (doesExplicitValidate(importValues, feature, BaseKind.Supplier, IsKeyFeature.No, addToLogCurrentPhase, cell, key))
              {
                // Only category names are converted to the hierarchical form. A value given with
                // an id designator, or a category feature without hierarchy, is assigned as
                // parsed.
                if (feature.ID == hierarchyCategoryFeature.ID && hierarchyCategoryFeature.AllowHierarchy &&
                    !featureNameLanguage.HasIdDesignator)
                  importValues = convertExplicitImportValueListForHierarchicalCategoryFeature(importValues,
                    selectableFeatureContainer, featureNameLanguage.Language, cell);

                modified = assignImportedValueToNonBase(pRow, featureNameLanguage, valueModifiedChecker,
                  valueToAssignTo, feature, language, importValues, selectableFeatureContainer,
                  cell, key, out modifiedValueSingles, out var binaryOperationContainer);

                // Runs after assignment because it inspects the value singles that were actually
                // changed.
                doSupplierSpecificValidation(modifiedValueSingles, importValues, organization, cell);

                updateSpecCounters(itemAndSpecsCounters, feature, currentValueSingleCount,
                  modified, modifiedValueSingles.Count, binaryOperationContainer);
              }
              else //Validation failed.
              {
                modified = Updated.No;
                modifiedValueSingles = new List<ValueSingle>();
              }
            }
            //Add  changes to modified
            modifiedItemsContainer.AddModifiedValueSinglesToItem(pRow.ItemID, 
              /*No stages in Supplier Items*/ null, featureNameLanguage, modifiedValueSingles, cell);

            // Forces the row to be written even if assigning the values did not already mark it.
            if (modified == Updated.Yes)
              pRow.SetModified(); //Force row to be updated
            columnNo++;
          }

          rowNo++;
        }
      }
      finally
      {
        pTable.EndUpdate();
      }

      // Row states are read after EndUpdate. Added rows are the new items, and Updated rows
      // include those forced by SetModified.
      var itemsInserted = pTable.Rows.Count(row => row.RowState == PRowState.Added);
      var itemsUpdated = pTable.Rows.Count(row => row.RowState == PRowState.Updated);
      itemAndSpecsCounters.SetItemsCounters(itemsInserted, itemsUpdated);
      // The checkpoint is skipped when the counters show that nothing was done.
      if (itemAndSpecsCounters.AnythingIsDone())
      {
        _statistics.CheckPoint_ApplyImportedDataToPTable(itemAndSpecsCounters.ItemsInserted, itemAndSpecsCounters.ItemsUpdated,
          itemAndSpecsCounters.SpecsInserted, itemAndSpecsCounters.SpecsUpdated, itemAndSpecsCounters.SpecsDeleted);
      }
    }

    /// <summary>
    /// Check Permission based on Locked Status
    /// </summary>
    /// <param name="pRow"></param>
    /// <param name="rowNo"></param>
    /// <param name="key"></param>
    /// <returns>true if we can update the item</returns>
    /// <exception cref="PImportingToLockedRow">Exception is thrown if ImportingToLockedRow trait is set to NotAllowed and Item is locked</exception>
    /// <exception cref="Exception">Unknown LockedItemHandling</exception>
    private bool doImportRowAccordingToLocking(PRow pRow, int rowNo, SupplierCompoundKey key)
    {
      // Unlocked rows always return true. For a locked row, LockedItemHandling decides whether to
      // skip it, update it or stop the import with the row number and key.
      if (isRowLocked(pRow))
      {
        switch (_settings.LockedItemHandling)
        {
          case LockedItemHandling.IgnoreRow:
            return false;
          case LockedItemHandling.UpdateItem:
            return true;
          case LockedItemHandling.NotAllowed:
            throw new PImportingToLockedRow(
              $"Can't import row {rowNo} with key {key} since the item has been locked by the owner.",
              rowNo,
              key);
          default:
            throw new Exception($"Unknwn {nameof(LockedItemHandling)} '{_settings.LockedItemHandling}'");
        }
      }
      return true;
    }

    /// <summary>
    /// Converts each value in the list with the category feature's selectable container for the
    /// cell's language, keeping the list order.
    /// </summary>
    private List<ImportValue> convertExplicitImportValueListForHierarchicalCategoryFeature(
      List<ImportValue> importValueList, SelectableFeatureContainer selectableFeatureContainer, string language, Cell cell)
    {
      var hierarchyCategoryFeature = _cache.Features.GetByID(_exposedBaseFeature.CategoryFeatureId.Value);
      var selectableImportValueContainer =
        selectableFeatureContainer.GetImportValueContainerForFeature(hierarchyCategoryFeature,
          language);
      return new List<ImportValue>(importValueList.Select(iv =>
        convertExplicitImportValueForCategoryFeature(iv, selectableImportValueContainer, cell)));
    }

    private ImportValue convertExplicitImportValueForCategoryFeature(ImportValue importValue,
      SelectableImportValueContainer selectableImportValueContainer, Cell cell)
    {

      // A value whose hierarchy has two levels, such as a parent and child path, throws because
      // supplier imports accept only a single name. An empty hierarchy throws an internal error. A
      // single name is looked up and returned in hierarchical form.
      var hierarchy = importValue.Hierarchy;
      if (hierarchy.Count > 1)
        throw new PSupplierImportPathMayNotBeSpecified(
          $"The value '{importValue}' may not be used in Supplier Import since it contains a path. " +
          $"Please use a single unique category-name or import it by id.",
          cell);
      if (hierarchy.Count == 0)
        throw new PImportInternalCellException(
          $"Could not resolve path for hierarchical {nameof(ImportValue)}", cell);

      return selectableImportValueContainer.ConvertNonHierarchicalToHierarchicalImportValue(hierarchy.Single(), cell);
    }

    /// <summary>
    /// Passes when the licence is unlimited or the count does not exceed NumberOfSupplierItems.
    /// Organization users are told to contact the company named in settings; other users are told
    /// the limit.
    /// </summary>
    private void throwIfSupplierItemCountExceeded(IPimsLicense license, long supplierItemCount)
    {
      if (!license.UnlimitedSupplierItems && supplierItemCount > license.NumberOfSupplierItems)
      {
        var msg = _commonUserInfo.IsOrganizationUser
          ? $"Please contact {_cache.Settings.Get<CompanySettings>().Name}."
          : $"The maximum number of items allowed which is {license.NumberOfSupplierItems}.";

        throw new PImportNumberOfSupplierItemsInLicenseExceeded($"The required number of Supplier Items cannot be created " +
                                                                $"due to license-restrictions. {msg}");
      }
    }

    private bool isRowLocked(PRow pRow)
    {
      return pRow.Status == SupplierItemStatus.Locked;
    }


    /// <summary>
    /// Casting the boxed scalar to long succeeds only if the query returns a 64-bit integer; any
    /// other boxed type throws InvalidCastException.
    /// </summary>
    private long getInitialSupplierItemCount(IDbUtils dbu)
    {
      SqlBuilder sqlBuilder = SqlForSupplierItems.GetSqlForCountingSupplierItems();
      return (long)dbu.ExecuteScalar(sqlBuilder);
    }

    /// <summary>
    /// Returns the loaded row for an existing id. Otherwise it checks the creation right, counts
    /// the new item, takes the next negative id, records it against the key, and adds a row for the
    /// given supplier.
    /// </summary>
    private PRow findOrCreateRow(int supplierId, IPTable pTable, Pims.Api.Feature baseFeature,
      int? itemId, int rowIndex, SupplierCompoundKey key,
      NegativeItemIdsToKeyContainer<SupplierCompoundKey> negativeItemIdsToKeyContainer, ref long supplierItemCount)
    {
      PRow pRow = null;
      if (itemId != null)
        pRow = pTable.FindByID(itemId.Value);


      if (pRow == null)
      {

        throwIfOrganizationUserNotAllowedToCreateNewRows(rowIndex, key, baseFeature);
        // Passed by ref, so the caller's running total grows by one for each row created.
        supplierItemCount++;

        var newItemId = negativeItemIdsToKeyContainer.GetNextNegativeIdAndStoreKey(key);

        // The new row starts with default(SupplierItemStatus).
        // setStatusToSubmittedIfWantedForNewItemsInSupplierPTable may later change it to
        // Submitted.
        pRow = pTable.AddNewRow(newItemId, 0, supplierId, default(SupplierItemStatus), null, baseFeature,
          null, default(ItemBrand), 0, _commonUserInfo.UserId, _commonUserInfo.UserId);
      }

      return pRow;
    }

    /// <summary>
    /// Only organization users are restricted. They need the AllowCreationOfNewItems flag on their
    /// organization's exposure of this base feature, and a missing exposure also counts as not
    /// allowed.
    /// </summary>
    private void throwIfOrganizationUserNotAllowedToCreateNewRows(int rowIndex, SupplierCompoundKey key, Pims.Api.Feature baseFeature)
    {
      var exposedBaseFeature = _cache.SupplierPortalExposedBaseFeatures.GetByBaseFeatureId(baseFeature.ID);

      if (_commonUserInfo.IsOrganizationUser)
      {
        var organizationExposedBaseFeature = _commonUserInfo.OrganizationUserInfo.OrganizationExtended.ExposedBaseFeatures
          .FirstOrDefault(e => e.ExposedBaseFeatureId == exposedBaseFeature.Id);

        var notAllowed = organizationExposedBaseFeature == null
          || !organizationExposedBaseFeature.SupplierOptions.HasFlag(SupplierOptions.AllowCreationOfNewItems);

        if (notAllowed)
        {
          var userId = _commonUserInfo.OrganizationUserInfo.UserId;
          throw new PImportOrganizationUserNotAllowedToCreateNewItems(
            $"Organization User '{userId}' not allowed to create new products due to missing right on Organization.", rowIndex, key);
        }
      }
    }

    /// <summary>
    /// The feature of the first modified single decides whether the category access check applies.
    /// When its base feature is the category feature, each modified single is checked against the
    /// row's organization.
    /// </summary>
    private void doSupplierSpecificValidation(List<ValueSingle> modifiedValueSingles,
      List<ImportValue> importValues, IOrganization rowOrganization, Cell cell)
    {
      if (modifiedValueSingles.Any())
      {
        var valueSingle = modifiedValueSingles.First();
        var feature = valueSingle.Feature;
        if (_exposedBaseFeature.CategoryFeatureId == feature.BaseFeatureID)
        {
          foreach (var singleValue in modifiedValueSingles)
          {
            throwIfOrganizationDoesNotHaveAccessToCategoryItemId(singleValue, importValues, rowOrganization, cell);
          }
        }
      }
    }

    /// <summary>
    /// Throws when the single's category item id is not among the categories of the organization's
    /// exposure. The message names the one imported value, or all of them joined by ";" when
    /// several were imported.
    /// </summary>
    private void throwIfOrganizationDoesNotHaveAccessToCategoryItemId(ValueSingle valueSingle,
      List<ImportValue> importValues, IOrganization rowOrganization, Cell cell)
    {
      // The row's organization is expected to expose this base feature; its exposure is dereferenced
      // without a null check.
      var organizationExposedBaseFeature = rowOrganization.ExposedBaseFeatures.FirstOrDefault(e => e.ExposedBaseFeatureId == _exposedBaseFeature.Id);

      if (!organizationExposedBaseFeature.OrganizationCategories.Any(c => c.CategoryId == valueSingle.Item.Value))
      {
        if (importValues.Count == 1)
          throw new PImportCantImportToCategoryUserHasNoAccessTo(
            $"Cannot import to category '{importValues.Single().ToDisplay(Quotes.Default)}' (id: {valueSingle.Item.Value}), " +
            $"since Organization User has no access to it.", cell);
        else
        {
          var catNames = string.Join(";", importValues.Select(iv => iv.ToDisplay(Quotes.Default)));
          throw new PImportCantImportToCategoryUserHasNoAccessTo(
            $"Cannot import to at least one of the categories '{catNames}', " +
            $"since Organization User has no access to it.", cell);
        }
      }
    }

    /// <summary>
    /// Runs only under FailInStory. Each new row is checked for mandatory features in the languages
    /// of its organization, and the first failure is rethrown with the sheet row index recovered
    /// from its negative id.
    /// </summary>
    private void validateDataInSupplierPTable(IPTable pTable,
      MandatoryValuesHandling mandatoryValuesHandling, NegativeItemIdsToKeyContainer<SupplierCompoundKey> negativeItemIdsToKeyContainer,
      SupplierIdentifierKeysContainer supplierIdentifierKeysContainer)
    {
      if (mandatoryValuesHandling == MandatoryValuesHandling.FailInStory)
      {
        // newRows is used only to decide whether the languages are loaded; the loop below walks
        // all rows and filters on negative ids again.
        var newRows = pTable.Rows.Where(r => r.ItemID < 0);
        if (newRows.Any())
        {
          var organizationLanguagesDictionary = getOrganizationLanguages(_organizationLanguagesDb, newRows, _commonUserInfo);
          foreach (var pRow in pTable.Rows)
          {
            if (pRow.ItemID < 0)
            {
              try
              {
                ValidateMandatoryFeatures.ValidateThatAllMandatoryFeaturesAreFilledOut(pRow, _cache,
                  _baseFeature.ID, _commonUserInfo, organizationLanguagesDictionary);
              }
              catch (SupplierPortalMandatoryFeatureNotFilledOut e)
              {
                var compoundKey = negativeItemIdsToKeyContainer.GetSupplierCompoundKey(pRow.ItemID);
                var rowIndex = supplierIdentifierKeysContainer.GetRowIndexForSupplierCompoundKey(compoundKey);
                throw new PImportMandatoryValueIsMissing($"The feature '{e.FeatureName}' is mandatory for item in row {rowIndex}. " +
                                                         (e.Languages != null ? 
                                                           $"It does, however, not hold a value for language(s) '{string.Join(", ", e.Languages)}'." : 
                                                           $"It is, however, not filled out."),
                  e.FeatureName, e.Languages, rowIndex, compoundKey);
              }
            }
          }
        }

        // Recorded under FailInStory even when there were no new rows to check.
        _statistics.CheckPoint_ValidateDataInSupplierPTable(pTable.Rows.Count, pTable.Columns.Count);
      }
    }

    /// <summary>
    /// Runs only when Submitted is the wanted new-item status. Every new row gets that status and
    /// is marked modified; newItemRows is enumerated again for the count.
    /// </summary>
    private void setStatusToSubmittedIfWantedForNewItemsInSupplierPTable(IPTable supplierItemsPTable)
    {
      if (_settings.WantedNewItemStatus == SupplierItemStatus.Submitted)
      {
        var newItemRows = supplierItemsPTable.Rows.Where(r => r.ItemID < 0);
        foreach (PRow newRow in newItemRows)
        {
          newRow.Status = SupplierItemStatus.Submitted;
          newRow.SetModified();
        }
        _statistics.CheckPoint_SetItemStatusOnNewItemsInSupplierPTable(newItemRows.Count());
      }
    }

    /// <summary>
    /// For each linked row with recorded changes, every changed value single is set to AwaitOwner
    /// and the row is marked modified. The count covers singles, not rows; for example, two
    /// features with three changed singles in total add 3.
    /// </summary>
    private void setAllSpecStatusesForModifiedSpecsToAwaitsOwnerForAllLinkedItems(IPTable supplierItemsPTable,
      ModifiedItemsContainer modifiedItemsContainer)
    {
      int modifiedSpecs = 0;
      foreach (var linkedRow in supplierItemsPTable.Rows.Where(r => r.HasLinkItemId))
      {
        bool rowIsModified = false;
        var supplierItemId = linkedRow.ItemID;
        var modifiedValues = modifiedItemsContainer.ContainsKey(supplierItemId)
          ? modifiedItemsContainer.GetModifiedValueSinglesContainer(supplierItemId)
          : null;
        if (modifiedValues != null)
        {
          foreach (FeatureNameLanguageExt featureNameLanguageExt in modifiedValues)
          {
            IEnumerable<ValueSingle> valueSingleStageCells = modifiedValues.GetValueSingleStageCells(featureNameLanguageExt)
              .Select(vsc => vsc.ValueSingle);

            foreach (var valueSingle in valueSingleStageCells)
            {
              valueSingle.Status = SupplierSpecStatus.AwaitOwner;
              modifiedSpecs++;
            }

            rowIsModified = true;
          }
        }

        if (rowIsModified)
          linkedRow.SetModified();
      }
      _statistics.CheckPoint_UpdateSpecStatusForModifiedSpecs(modifiedSpecs);
    }

    /// <summary>
    /// This is for populating NewRowsContainer with LanguageId, which will be used for mandatoryValuesHandling later.
    /// If it is Supplier User we do not need to find anything, we can simply take own 
    /// </summary>
    /// <param name="organizationLanguagesDb"></param>
    /// <param name="newRows"></param>
    /// <param name="commonUserInfo"></param>
    /// <returns></returns>
    private OrganizationLanguagesDictionary getOrganizationLanguages(IOrganizationLanguagesDb organizationLanguagesDb,
      IEnumerable<PRow> newRows, ICommonUserInfo commonUserInfo)
    {
      OrganizationLanguagesDictionary organizationLanguagesDictionary;
      if (commonUserInfo.IsRenraroUser)
      {
        var supplierIds = new DistinctList<int>(newRows.Select(r => r.SupplierId.Value)).ToList();
        var orgLanguages = organizationLanguagesDb.GetLanguagesForOrganizations(supplierIds);
        organizationLanguagesDictionary = new OrganizationLanguagesDictionary(supplierIds, orgLanguages);
      }
      else
      {
        organizationLanguagesDictionary = new OrganizationLanguagesDictionary(
          commonUserInfo.OrganizationUserInfo.OrganizationExtended.Id.Value,
          commonUserInfo.Languages);
      }

      return organizationLanguagesDictionary;
    }

    /// <summary>
    /// Standard items are written first so that their real ids exist in standardItemsId. The
    /// accepted values come next. Then supplier rows whose link is negative or missing get the
    /// resolved standard id, and the supplier items are written last. Each write reports
    /// statistics, some only when something changed.
    /// </summary>
    private void writePTablesToDatabase(IPTable supplierItems, PTable autoAcceptedItems,
      PTable autoAcceptedValuesOnAlreadyLinked, PTable autoAcceptedValuesOnAutoAcceptedItems,
      SupplierToStandardItemIdMap supplierIdToStandardItemIdMap,
      out List<int> supplierItemIdsInserted, out List<int> standardItemIdsInserted,
      ITable tableDal, IDbTransaction trans)
    {
      ItemIdMap standardItemsId;


      tableDal.Update(autoAcceptedItems, out standardItemsId, out TableQueryStats stats, trans);
      var autoAcceptedItemStats = new TableQueryStatsSummary(stats);
      _statistics.CheckPoint_WriteAutoAcceptedItems(autoAcceptedItemStats);

      tableDal.Update(autoAcceptedValuesOnAlreadyLinked, out List<int> standardItemIds, out TableQueryStats alreadyLinkedStats, trans);
      tableDal.Update(autoAcceptedValuesOnAutoAcceptedItems, out standardItemIds, out TableQueryStats autoAcceptedItemsStats, trans);

      TableQueryStatsSummary autoAcceptedValuesStats = new TableQueryStatsSummary(alreadyLinkedStats).Add(new TableQueryStatsSummary(autoAcceptedItemsStats));
      if (autoAcceptedValuesStats.IsAnythingChanged())
        _statistics.CheckPoint_WriteAutoAcceptedValues(autoAcceptedValuesStats);

      if (autoAcceptedItems != null)
      {
        // Selects rows without a link and rows whose LinkItemId is negative, which points at a
        // standard item created in this import. These are resolved through the
        // supplier-to-standard map and the ids just assigned.
        var autoItemsAccepted = supplierItems.Rows.Where(
          r =>
          {
            if (r.HasLinkItemId)
              return r.LinkItemId < 0;
            return true;
          }).ToList();

        foreach (PRow pRow in autoItemsAccepted)
        {
          pRow.LinkItemId = NegativeStandardItemIdResolver.GetResolvedStandardItemIdFromSupplierItemId(pRow.ItemID, supplierIdToStandardItemIdMap, standardItemsId);
        }
      }
      
      tableDal.Update(supplierItems, out ItemIdMap supplierItemsId, out TableQueryStats statsSupplierItems, trans);
      var supplierItemStats = new TableQueryStatsSummary(statsSupplierItems);
      if (supplierItemStats.IsAnythingChanged())
        _statistics.CheckPoint_WriteSupplierItems(supplierItemStats);

      // Both lists are read from the id maps filled by the writes above.
      supplierItemIdsInserted = supplierItemsId.GetResolvedIds();
      standardItemIdsInserted = standardItemsId.GetResolvedIds();
    }

    #endregion

    #region BinaryUploader
    /// <summary>
    /// Containers are copied one after another, and each copy is awaited before the next begins.
    /// </summary>
    private async Task copyAutoAcceptedBinaryListsAsync(List<BinaryIdPairContainer> binaryIdPairContainerList, IBinaries binaries, IDbTransaction trans, CancellationToken cancellationToken)
    {
      foreach (var bc in binaryIdPairContainerList)
      {
        await copyBinaryIdPairListAsync(bc, binaries, trans, cancellationToken);
      }
    }

    private async Task copyBinaryIdPairListAsync(BinaryIdPairContainer binaryIdPairContainer, IBinaries binaries, IDbTransaction trans, CancellationToken cancellationToken)
    {
      if (binaryIdPairContainer != null)
        foreach (var binaryIdPair in binaryIdPairContainer)
        {
          // Copies the Main variant of each source binary to its destination id under the import
          // transaction, using the configured command timeout.
          await BinaryUtil.CopyBinaryToAsync(binaries, binaryIdPair.SourceBinaryID, BinaryVariantState.Main,
                        binaryIdPair.DestinationBinaryID, trans, _settings.CommandTimeout, cancellationToken);
        }
    }
    #endregion


    #region Overrides From CommonDataTableToPTable
    /// <summary>
    /// Binary columns are ignored exactly when the import came without an archive.
    /// </summary>
    protected override bool shouldBinaryFeaturesBeIgnored() => _zipBinaryContainer == null;

    /// <summary>
    /// Resolves the cell's file names against the archive into operations. Assign and NA change
    /// nothing. AppendNew adds a single with a fresh id, AssignNew replaces singles with the same
    /// file name, and Remove deletes them. When any operation other than Assign or NA occurs, all
    /// singles of the value are added to modifiedValueSingles. Without an archive nothing happens
    /// and Updated.No is returned.
    /// </summary>
    protected override Updated assignExplicitBinaryValueMultipleForSupplierItems(ValueModifiedChecker valueModifiedChecker,
      ValueMultiple valueMultiple,
      IFeature feature, List<ImportValue> importValueList, Cell cell, List<ValueSingle> modifiedValueSingles,
      out BinaryOperationContainer binaryOperationContainer)
    {
      Updated modified = Updated.No;
      binaryOperationContainer = null;

      if (_zipBinaryContainer != null)
      {
        var binaryType = feature.DataType == Model.DataType.StreamAsset
          ? BinaryDataType.StreamAsset
          : BinaryDataType.FileReference;
        binaryOperationContainer = ImageUpdateResolver.ResolveBinaryMultiValueOperations(valueModifiedChecker, valueMultiple, importValueList,
          _zipBinaryContainer);

        foreach (var binaryOperation in binaryOperationContainer)
        {
          var fileName = binaryOperation.FileName;
          var operationKind = binaryOperation.OperationKind;
          switch (operationKind)
          {
            case OperationKind.Assign:
              break;
            case OperationKind.AppendNew:
              var appendedValueSingle = valueMultiple.AddNew();
              assignBinaryIdAndFileNameToValueSingle(appendedValueSingle, fileName, _zipBinaryContainer.GetNewGuid(fileName, binaryType));
              modified = Updated.Yes;
              break;
            case OperationKind.AssignNew:
              // File names match case-insensitively. For example, an existing "Photo.JPG" is
              // removed for an AssignNew on "photo.jpg", then a single with a new id is added.
              valueMultiple.RemoveAll(vs =>
                string.Equals(vs.FileName, binaryOperation.FileName, StringComparison.OrdinalIgnoreCase));
              var reassignedValueSingle = valueMultiple.AddNew();
              assignBinaryIdAndFileNameToValueSingle(reassignedValueSingle, fileName, _zipBinaryContainer.GetNewGuid(fileName, binaryType));
              modified = Updated.Yes;
              break;
            case OperationKind.Remove:
              valueMultiple.RemoveAll(vs =>
                string.Equals(vs.FileName, binaryOperation.FileName, StringComparison.OrdinalIgnoreCase));
              modified = Updated.Yes;
              break;
            case OperationKind.NA:
              break;
            default:
              throw new Exception($"Unknown {nameof(OperationKind)} '{operationKind}'.");
          }
        }
        // Reports every single of the value, not only the changed ones, once any real change
        // happened.
        if (binaryOperationContainer.Any(bo => bo.OperationKind != OperationKind.Assign && bo.OperationKind != OperationKind.NA))
        {
          modifiedValueSingles.AddRange(valueMultiple.GetSinglesLanguageInvariant());
        }
      }

      return modified;
    }

    /// <summary>
    /// Changes nothing unless the cell names a file present in the archive. The same name with the
    /// same content leaves the value alone. The same name with new content gets a new id, and a
    /// different name gets the new file name, with a new id only if the content differs.
    /// </summary>
    protected override Updated assignExplicitBinaryValueSingle(ValueModifiedChecker valueModifiedChecker, 
      IFeature feature, ImportValue importValue, ValueSingle valueSingle)
    {
      Updated modified = Updated.No;

      var binaryDataType = feature.DataType == Model.DataType.StreamAsset
        ? BinaryDataType.StreamAsset
        : BinaryDataType.FileReference;

      var fileName = importValue.String;

      if (!string.IsNullOrEmpty(fileName) && _zipBinaryContainer.DoesFileExists(fileName))
      {
        /*Check Values with Filename first before checking new content, since new content must overwrite existing filename*/

        bool sameFileNames = string.Equals(valueSingle.String, fileName, StringComparison.OrdinalIgnoreCase);

        /*Binary references in excel - different stream content*/
        bool differentBinaryStreams = valueModifiedChecker.IsModifiedBinaryValueSingle(valueSingle, 
          _zipBinaryContainer.GetStream(fileName));
        
        // Content that differs gets a new binary id; another file name with identical content
        // keeps the existing BinaryID, which then is non-null.
        if (!sameFileNames || differentBinaryStreams)
        {
          var binaryId = differentBinaryStreams ? _zipBinaryContainer.GetNewGuid(fileName, binaryDataType) : 
            valueSingle.BinaryID.Value;
          assignBinaryIdAndFileNameToValueSingle(valueSingle, 
            fileName, binaryId);
          modified = Updated.Yes;
        }
      }

      return modified;
    }
    #endregion

    #region Get Supplier Item Identifier Value
    /// <summary>
    /// Loads the supplier identifier item assigned to the organization and returns its base string
    /// value. It throws when that item is not found or its value is empty. supplierItemId only
    /// appears in the error messages.
    /// </summary>
    private string getSupplierItemIdentifierValue(IOrganization organization, ICFeature inContextOfFeature, int supplierItemId, 
      ITable tableDal, IDbTransaction trans)
    {
      var supplierItemIdentifierFeature = _cache.Features.GetByID(_supplierPortal.SupplierIdentifierFeatureId.Value);
      var query = SupplierIdentifierQueryUtil.GetQueryFetchingSupplierIdentifierItemById
        (supplierItemIdentifierFeature.ID, inContextOfFeature, organization.SupplierIdentifierItemId.Value);

      var dt = tableDal.ExecuteQuery(new PXmlQuery(query), SecurityHandling.Bypassed, trans);
      
      // An empty result means the identifier item assigned to the organization is not found by
      // this query.
      if (!(dt.Rows.Any()))
      {
        throw new PSupplierIdentifierHasNoValueForOrganization(
          $"Supplier Identifier specified on organization {organization.Name} (Abbreviation: {organization.Abbreviation}) does not exist. Item Id is {supplierItemId}.\r\n" +
          $"You only import data to an organization if it been assigned an existing Supplier Identifier with a non-empty base-value.");
      }
      var supplierItemIdentifierFeatureName = supplierItemIdentifierFeature.Name;
      
      var supplierIdentifierFeature = dt.Columns.GetFeature(supplierItemIdentifierFeatureName);
      // The null-conditional chain turns a missing value into a null string, which the check below
      // rejects together with an empty one.
      var valueSingle = dt.Rows.First().GetValue(supplierIdentifierFeature, false, null)?.AsValueSingle;
      var identifierValue = valueSingle?.String;
      
      if (string.IsNullOrEmpty(identifierValue))
      {
        throw new PSupplierIdentifierHasNoValueForOrganization(
          $"Supplier Identifier Item assigned to organization {organization.Name} (Abbreviation: {organization.Abbreviation}) does not have a base value. Item Id is {supplierItemId}.\r\n" +
          $"You only import data to an organization if it been assigned an existing Supplier Identifier with a non-empty base-value.");
      }

      return identifierValue;
    }
    #endregion

    #region Fetch Keys
    /// <summary>
    /// Adds each found item to the container under its compound key. The caller passes the supplier
    /// identifier value as 'abbreviation'. A key already in the container means two items share it,
    /// and the import stops.
    /// </summary>
    private void addFoundKeysToContainer(ICFeature supplierKeyCFeature, string abbreviation, IOrganization organization,
      IPTable supplierWithKeysPTable, KeyItemIdContainer<SupplierCompoundKey> supplierCompoundKeyItemIdContainer)
    {
      var supplierKeyFeature = supplierWithKeysPTable.Columns.GetFeature(supplierKeyCFeature.Name);
      foreach (PRow pRow in supplierWithKeysPTable.Rows)
      {
        var supplierKey = getFirstValueSingleForFeatureAndLanguageInRow(
          pRow, supplierKeyFeature).String;
        // The compound key pairs the identifier with the key value, so the same key under two
        // identifiers gives two distinct entries.
        var compoundKey = new SupplierCompoundKey(abbreviation, supplierKey);

        if (supplierCompoundKeyItemIdContainer.ContainsKey(compoundKey))
          throw new PImportMultipleProductsInDatabaseHavingSameKey($"For organization {organization.Name} ({abbreviation}) the value " +
                                                                   $"of the Supplier Identifier ({supplierKeyCFeature.Name}) '{supplierKey}' " +
                                                                   "was found on more than one product in the Supplier Items-repository.\r\n" +
                                                                   $"The import cannot import data to such a product. Make sure each product is only represented once or not at all before importing.",
                                                                    abbreviation, organization.Id.Value, supplierKey);

        supplierCompoundKeyItemIdContainer.Add(compoundKey, pRow.ItemID);
      }
    }
    #endregion
  }
}
