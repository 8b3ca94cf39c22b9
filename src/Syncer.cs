using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Robosync
{
    /***
     * Главный функционал синхронизации данных
     * 1. Подготовка списка файлов и папок по каталогу (PrepareSync)
     * 2. Удаление файлов и папок не имеющих источника, создание папок, копирование файлов (SyncDataIODevice, SyncDataMTPDevice)
     * 3. Восстановление данных из резервной копии (RestoreDataIODevice)
    */

    public class Syncer
    {
        /// <summary>
        /// Root of the first source passed to PrepareSync; in sync mode BuildPathToBackup strips
        /// this many leading characters from every item path, so all items must sit under it.
        /// </summary>
        private String syncSource;
         /// <summary>
         /// Set only when the catalog is a smartphone. Its presence also switches BuildPathToBackup
         /// to drop the first path segment, so it must be released between runs or a later disk
         /// sync builds wrong paths.
         /// </summary>
         private MTPDevice mdDevice;

        /// <summary>
        /// Releases the device and clears the field so the next PrepareSync of a disk source sees
        /// no device.
        /// </summary>
        public void DisposeMTPDevice()
        {
            if(mdDevice != null)
            {
                mdDevice.Release();
                mdDevice = null;
            }
        }

        /*** Запуск процесса восстановления
         * reAll - список данных для восстановления
         * reTask - параметры восстановления (пути резервной копии и восстановления, тип, перезапись)
         ***/
        public int RestoreDataIODevice(List<CatalogItem> reAll, RestoreTask reTask)
        {
            // Counts items that failed; a stop request returns the count so far instead of
            // throwing, unlike the sync methods.
            int restoreErrorsCount = 0;
             
            //Просмотр всех найденных файлов для восстановления, создание путей и копирование
            Manager.UpdateTaskStatus("Restoring folders");

            // The listed folders are created in a first pass; a file whose folder is not listed
            // gets it created by SafeRestoreFile.
            foreach (CatalogItem ci in reAll)
            {
                if (ci.fstype == fsType.Directory)
                {
                    // With an empty reDest the folder is recreated at its original catalog path.
                    restoreErrorsCount += SafeRestoreFolder(BuildPathRestoreTo(ci.fullPath, reTask));
                }
                
                if (Manager.isStopping)
                {
                    return restoreErrorsCount;
                }
            }

            // Files are restored only after the folder pass has finished or been stopped.
            foreach (CatalogItem ci in reAll)
            {
                if (ci.fstype == fsType.File)
                {
                    // Source is built from the backup root and target from reDest, so both follow
                    // the same backup or sync layout rule.
                    restoreErrorsCount += SafeRestoreFile(BuildPathRestoreFrom(ci.fullPath, reTask), BuildPathRestoreTo(ci.fullPath, reTask), reTask.reReplace);
                    // Progress advances by the file size in bytes even when the copy was skipped
                    // or failed.
                    Manager.UpdateSyncStatus(ci.length);                    
                    if (Manager.isStopping)
                    {
                        return restoreErrorsCount;
                    }
                }
            }
             
            Thread.Sleep(50);

            return restoreErrorsCount;
        }

        /*** Запуск процесса синхронизации сформированных данных
         * Ввод:
         *      dest - Путь назначения
         *      catalog - Каталог всех файлов и папок
         ***/
        public int SyncDataIODevice(string dest, Catalog catalog)
        {

            // Total failed items over all five phases; each failed item is also marked in the
            // catalog.
            int SyncErrorsCount = 0;

            //Определение типа файловой системы назначения 
            string destFs = GetDriveFormat(dest);

            //Удаление файлов не имеющих источника
            string destPath;

            List<CatalogItem> cicValue = null;

            // Debug timing: the current 1000-item batch and the running total of items done.
            long batchStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long batchSeconds = 0;
            int batchCount = 0;
            int doneCount = 0;

            // Files are deleted before folders, and both before creation and copying, so a name
            // that changed from file to folder or back is free before it is reused.
            cicValue = catalog.FilterAll(fsType.File, operationType.Delete);
            if(cicValue.Count > 0)
            {
                Logger.Info($"Begin deleting {cicValue.Count} not existing files");
                Manager.UpdateTaskStatus($"Deleting {cicValue.Count} files");

                foreach (CatalogItem ci in cicValue)
                {
                    destPath = BuildPathToBackup(ci.fullPath, dest);

                    if (SafeDeleteFile(destPath) > 0)
                    {
                        ci.SetOperationFailed();
                        SyncErrorsCount++;
                    }

                    if (Manager.isStopping)
                    {
                        // Stopping aborts the whole sync with an exception, leaving the later
                        // phases undone.
                        throw new InvalidOperationException("Syncronisation is stoped.");
                    }

                    // Every 1000 items one debug line logs the running total and the seconds spent
                    // on that batch; e.g. after 3000 items doneCount is 3000.
                    if (++batchCount >= 1000)
                    {
                        doneCount += batchCount;
                        batchCount = 0;
                        batchSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - batchStart;
                        batchStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        Logger.Debug($"Delete {doneCount} not existing files. Take {batchSeconds} sec.");
                    }
                }
            }

            batchStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            batchSeconds = 0;
            batchCount = 0;
            doneCount = 0;

            // Folder deletion is recursive, so folders go after files; a file already removed with
            // its parent is only logged as not found.
            cicValue = catalog.FilterAll(fsType.Directory, operationType.Delete);
            if(cicValue.Count > 0)
            {
                Logger.Info($"Begin deleting {cicValue.Count} not existing folders");
                Manager.UpdateTaskStatus($"Deleting {cicValue.Count} folders");

                foreach (CatalogItem ci in cicValue)
                {
                    destPath = BuildPathToBackup(ci.fullPath, dest);

                    if (SafeDeleteDir(destPath) > 0)
                    {
                        ci.SetOperationFailed();
                        SyncErrorsCount++;
                    }

                    if (Manager.isStopping)
                    {
                        throw new InvalidOperationException("Syncronisation is stoped.");
                    }

                    if (++batchCount >= 1000)
                    {
                        doneCount += batchCount;
                        batchCount = 0;
                        batchSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - batchStart;
                        batchStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        Logger.Debug($"Deleted {doneCount} not existing folders. Take {batchSeconds} sec.");
                    }
                }
            }


            batchStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            batchSeconds = 0;
            batchCount = 0;
            doneCount = 0;

            //Создание каталогов для копирования данных
            cicValue = catalog.FilterAll(fsType.Directory, operationType.Add);
            if(cicValue.Count > 0)
            {
                Logger.Info($"Begin creating {cicValue.Count} new folders");
                Manager.UpdateTaskStatus($"Creating {cicValue.Count} folders");

                foreach (CatalogItem ci in cicValue)
                {
                    destPath = BuildPathToBackup(ci.fullPath, dest);

                    if (SafeCreateDir(destPath) > 0)
                    {
                        ci.SetOperationFailed();
                        SyncErrorsCount++;
                    }
                    
                    if (Manager.isStopping)
                    {
                        throw new InvalidOperationException("Syncronisation is stoped.");
                    }
                    if (++batchCount >= 1000)
                    {
                        doneCount += batchCount;
                        batchCount = 0;
                        batchSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - batchStart;
                        batchStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        Logger.Debug($"Create {doneCount} new folders. Take {batchSeconds} sec.");
                    }


                }

            }


            batchStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            batchSeconds = 0;
            batchCount = 0;
            doneCount = 0;

            //Копирование новых файлов
            cicValue = catalog.FilterAll(fsType.File, operationType.Add);
            if(cicValue.Count > 0)
            {
                Logger.Info($"Begin copying {cicValue.Count} new files");

                foreach (CatalogItem ci in cicValue)
                {
                    destPath = BuildPathToBackup(ci.fullPath, dest);

                    // destFs lets SafeCopyFile skip files too large for FAT32; such skips are not
                    // counted as errors.
                    if (SafeCopyFile(ci.fullPath, destPath, destFs) > 0)
                    {
                        ci.SetOperationFailed();
                        SyncErrorsCount++;
                    }

                    // Progress is in bytes here, matching the byte total PrepareSync returns for
                    // disk sources.
                    Manager.UpdateSyncStatus(ci.length);

                    if (Manager.isStopping)
                    {
                        throw new InvalidOperationException("Syncronisation is stoped.");
                    }

                    if (++batchCount >= 1000)
                    {
                        doneCount += batchCount;
                        batchCount = 0;
                        batchSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - batchStart;
                        batchStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        Logger.Debug($"Copied {doneCount} new files. Take {batchSeconds} sec.");
                    }

                }
            }

            batchStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            batchSeconds = 0;
            batchCount = 0;
            doneCount = 0;

            // Changed files are overwritten in place, since SafeCopyFile always copies with
            // overwrite.
            cicValue = catalog.FilterAll(fsType.File, operationType.Update);
            if(cicValue.Count > 0)
            {
                Logger.Info($"Begin copying {cicValue.Count} changed files");

                foreach (CatalogItem ci in cicValue)
                {
                    destPath = BuildPathToBackup(ci.fullPath, dest);

                    if (SafeCopyFile(ci.fullPath, destPath, destFs) > 0)
                    {
                        ci.SetOperationFailed();
                        SyncErrorsCount++;
                    }

                    Manager.UpdateSyncStatus(ci.length);

                    if (Manager.isStopping)
                    {
                        throw new InvalidOperationException("Syncronisation is stoped.");
                    }

                    if (++batchCount >= 1000)
                    {
                        doneCount += batchCount;
                        batchCount = 0;
                        batchSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - batchStart;
                        batchStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        Logger.Debug($"Copy {doneCount} changed files. Take {batchSeconds} sec.");
                    }
                }
            }                

            return SyncErrorsCount;
        }

        /*** Запуск процесса синхронизации сформированных данных на MTP устройстве
         * Ввод:
         *      dest - Путь назначения
         *      Catalog - Каталог всех файлов
         ***/
        public int SyncDataMTPDevice(string dest, Catalog catalog)
        {

            // Total failed items; each failed item is also marked in the catalog.
            int SyncErrorsCount = 0;

            //Удаление файлов не имеющих источника
            string destPath;

            List<CatalogItem> cicValue = null;

            // Same phase order as SyncDataIODevice but without batch timing logs, and without a
            // file system check before copying.
            // Delete files first, then folders, then create folders, then copy, for the same
            // reasons as in SyncDataIODevice.
            cicValue = catalog.FilterAll(fsType.File, operationType.Delete);
            if(cicValue.Count > 0)
            {
                Logger.Info($"Begin deleting {cicValue.Count} not existing files");
                Manager.UpdateTaskStatus($"Deleting {cicValue.Count} files");

                foreach (CatalogItem ci in cicValue)
                {
                    destPath = BuildPathToBackup(ci.fullPath, dest);

                    if (SafeDeleteFile(destPath) > 0)
                    {
                        ci.SetOperationFailed();
                        SyncErrorsCount++;
                    }

                    if (Manager.isStopping)
                    {
                        throw new InvalidOperationException("Syncronisation is stoped.");
                    }
                }
            }

            cicValue = catalog.FilterAll(fsType.Directory, operationType.Delete);
            if(cicValue.Count > 0)
            {
                Logger.Info($"Begin deleting {cicValue.Count} not existing folders");
                Manager.UpdateTaskStatus($"Deleting {cicValue.Count} folders");

                foreach (CatalogItem ci in cicValue)
                {
                    destPath = BuildPathToBackup(ci.fullPath, dest);

                    if (SafeDeleteDir(destPath) > 0)
                    {
                        ci.SetOperationFailed();
                        SyncErrorsCount++;
                    }

                    if (Manager.isStopping)
                    {
                        throw new InvalidOperationException("Syncronisation is stoped.");
                    }
                }
            }

            //Создание каталогов для копирования данных
            cicValue = catalog.FilterAll(fsType.Directory, operationType.Add);
            if(cicValue.Count > 0)
            {
                Logger.Info($"Begin creating {cicValue.Count} new folders");
                Manager.UpdateTaskStatus($"Creating {cicValue.Count} folders");

                foreach (CatalogItem ci in cicValue)
                {
                    destPath = BuildPathToBackup(ci.fullPath, dest);

                    if (SafeCreateDir(destPath) > 0)
                    {
                        ci.SetOperationFailed();
                        SyncErrorsCount++;
                    }
                    
                    if (Manager.isStopping)
                    {
                        throw new InvalidOperationException("Syncronisation is stoped.");
                    }
                }
            }

            //Копирование файлов
            cicValue = catalog.FilterAll(fsType.File, operationType.Add);
            if(cicValue.Count > 0)
            {

                Logger.Info($"Begin copying {cicValue.Count} new files");
                Manager.UpdateTaskStatus($"Copying {cicValue.Count} new files");

                foreach (CatalogItem ci in cicValue)
                {

                    destPath = BuildPathToBackup(ci.fullPath, dest);

                    // Copies from the phone through the device opened in PrepareSync, so
                    // PrepareSync must run first on the same instance.
                    if (SafeCopyMTPFile(ci.fullPath, destPath) > 0)
                    {
                        ci.SetOperationFailed();
                        SyncErrorsCount++;
                    }


                    // Progress advances by one per file, matching PrepareMDFolder, which counts
                    // files and not bytes.
                    Manager.UpdateSyncStatus(1);

                    if (Manager.isStopping)
                    {
                        throw new InvalidOperationException("Syncronisation is stoped.");
                    }
                }
            }

            // Changed files go through the same device copy as new ones.
            cicValue = catalog.FilterAll(fsType.File, operationType.Update);
            if(cicValue.Count > 0)
            {
                Logger.Info($"Begin copying {cicValue.Count} changed files");
                Manager.UpdateTaskStatus($"Copying {cicValue.Count} changed files");

                foreach (CatalogItem ci in cicValue)
                {

                    destPath = BuildPathToBackup(ci.fullPath, dest);

                    if (SafeCopyMTPFile(ci.fullPath, destPath) > 0)
                    {
                        ci.SetOperationFailed();
                        SyncErrorsCount++;
                    }

                    Manager.UpdateSyncStatus(1);

                    if (Manager.isStopping)
                    {
                        throw new InvalidOperationException("Syncronisation is stoped.");
                    }
                }
            }

            return SyncErrorsCount;
        }

        /*** Подготовка списка для синхронизации
         ***/
        public long PrepareSync(string[] sources, Regex reDir, Regex reFile, Catalog catalog, String dest, bool isBackupMode)
        {
            // Stored for BuildPathToBackup, which lays out paths differently for backup and sync
            // mode.
            this.isBackupMode = isBackupMode;
            long length = 0;
            
            // Only the first source is used as the sync root, even when several sources are given.
            syncSource = sources[0];


            // A new task has no catalog yet, so its phone sources tell it as well.
            if(catalog.isSmartphone || sources[0].StartsWith(Catalog.MTP_PREFIX))
            {
                // The device is kept in a field because the later copy step and path building both
                // depend on it.
                mdDevice = MTPDevice.GetInstance(sources);
                foreach(string source in sources)
                {                    
                    var mdfolder = mdDevice.GetFolder(source);
                    // A source folder that the device does not return is skipped without an error.
                    if(mdfolder != null)
                    {
                        // For a phone the result is a file count, not a byte count.
                        length += PrepareMDFolder(mdfolder, reDir, reFile, catalog);
                    }
                }
            }
            else
            {
                foreach(string source in sources)
                {
                    DirectoryInfo diPath = new DirectoryInfo(source);
                    // A source folder that does not exist is skipped without an error.
                    if(diPath.Exists)
                    {
                        length += PrepareIOFolder(diPath, reDir, reFile, catalog);
                    }
                }
            }

            // Returns the amount of work to sync: bytes for disk sources, file count for a phone.
            return length;
        }

        /*** PrepareIOFolder
         * Подготовка списка просматриваемой папки
         * path: папка для подготовки
         * reDir: регулярное выражение для папок
         * reFile: регулярное удвыражение для файлов
         * catalog: каталог с информацией о файлах и папках ранее синхронизированной цели
         * 1. Определение имеется ли каталог назначения
         * 2. Подготовка списка файлов для синхронизации
         * 3. Рекурсия для подпапок
         * 
        */

        private long PrepareIOFolder(DirectoryInfo path, Regex reDir, Regex reFile, Catalog catalog)
        {
            // Bytes of files that need copying in this folder and below.
            long length = 0;

            if(Manager.isStopping)
            {
                throw new InvalidOperationException("Syncronisation is stoped.");
            }

            //Проверяем наличие каталога в кэше
            //Если каталог не найден пишем о нем в массив

            //Если нет совпадений, добавляем папку в список созданий
            CatalogItem ci =  catalog.GetItemByPath(path.FullName);

            if(ci == null)
            {                    
                // The exclusion pattern is tested against the folder name only, not its full path.
                if(reDir.IsMatch(path.Name)) //Если папка является одной из исключенных то пропускаем создание
				{                        
                    Logger.Info("Skip excluded folder " + path.FullName);
					return length;
				}

                if(IsSpecial(path)) //Если папка является системной скрытой или битой то пропускаем создание
                {
                    Logger.Info("Skip special folder " + path.FullName);
					return length;
                }

                // Checks run before anything is added, so excluded or special folders never reach
                // the catalog and nothing beneath them is walked.
                catalog.AddItem(path);
            }
            else if(ci.fstype != fsType.Directory)
            {
                // The catalog holds a file at this path; it is marked for deletion before the new
                // folder is added under the same path.
                ci.optype = operationType.Delete; //Заменится на Add при обработке файла в текущей папке
                
                if(reDir.IsMatch(path.Name)) //Если папка является одной из исключенных то пропускаем создание
				{                        
                    Logger.Info("Skip excluded folder " + path.FullName);
					return length;
				}

                if(IsSpecial(path)) //Если папка является системной скрытой или битой то пропускаем создание
                {
                    Logger.Info("Skip special folder " + path.FullName);
					return length;
                }

                catalog.AddItem(path);
            }
            else
            {
                // A folder that was synced before and is now excluded is marked for deletion at
                // the destination, and its contents are not walked.
                if(reDir.IsMatch(path.Name)) //Если папка является одной из исключенных то удаляем ее на назначении
                {
                    ci.optype = operationType.Delete;
                    Logger.Info("Remove excluded folder " + path.FullName);
                    return length;
                }
                else
                {
                    // Marking the known folder as unchanged keeps it from being deleted.
                    ci.optype = operationType.No;
                }
            }



            //Просмотр и анализ всех файлов папки
            foreach(FileInfo file in path.EnumerateFiles())
            {

                //Проверка на исключение имени
                if(reFile.IsMatch(file.Name))
                {
                    Logger.Debug("Skip excluded file " + file.FullName);
                    continue;
                }

                CatalogItem c = catalog.GetItemByPath(file.FullName);

                //Если файл не найден заполняем списко создания
                if(c == null)           
                {
                    catalog.AddItem(file);
                    length += file.Length;
                }
                else if(c.fstype != fsType.File)
                {
                    // The catalog holds a folder at this file's path; it is marked for deletion
                    // and the file is added as new.
                    c.optype = operationType.Delete;
                    catalog.AddItem(file);
                    length += file.Length;
                }                    
                //Иначе если аттрибуты и/или размер файла или папки не сходятся - Обновляем
                else if(c.IsEqual(file))
                {
                    if(c.fstype == fsType.File)
                    {
                        c.optype = operationType.No;
                    }
                    else
                    {
                        c.optype = operationType.Delete;
                    }
                }
                else
                {
                    length += file.Length;
                    // A changed file adds its full size, since it is copied again in whole.
                    c.Update(file);
                }
            }
                                
            // A subfolder that cannot be read is logged and skipped so the rest of the walk goes
            // on.
            foreach(DirectoryInfo dir in path.EnumerateDirectories())
            {
                try
                {
                    length += PrepareIOFolder(dir, reDir, reFile, catalog);
                }
                catch(InvalidOperationException)
                {
                    // A stop request goes up to ExecuteTasks before anything is deleted.
                    throw;
                }
                catch(Exception)
                {
                    Logger.Debug("Skip not accessible folder " + dir.FullName);
                }
            }

            return length;
        }

        /// <summary>
        /// The phone version of PrepareIOFolder, with the same catalog rules but no special-folder
        /// check, and it returns a file count instead of bytes.
        /// </summary>
        private long PrepareMDFolder(MediaDevices.MediaDirectoryInfo mdFolder, Regex reDir, Regex reFile, Catalog catalog)
        {
            long length = 0;

            if(Manager.isStopping)
            {
                throw new InvalidOperationException("Syncronisation is stoped.");
            }

            //Проверяем наличие каталога в кэше
            //Если каталог не найден пишем о нем в массив

            //Если нет совпадений, добавляем папку в список созданий
            CatalogItem ci =  catalog.GetItemByPath(mdFolder.FullName);

            if(ci == null)
            {                    
                if(reDir.IsMatch(mdFolder.Name)) //Если папка является одной из исключенных то пропускаем создание
				{                        
                    Logger.Info("Skip excluded folder " + mdFolder.FullName);
					return length;
				}

                catalog.AddItem(mdFolder);
            }
            else if(ci.fstype != fsType.Directory)
            {
                ci.optype = operationType.Delete; //Заменится на Add при обработке файла в текущей папке
                
                if(reDir.IsMatch(mdFolder.Name)) //Если папка является одной из исключенных то пропускаем создание
				{                        
                    Logger.Info("Skip excluded folder " + mdFolder.FullName);
					return length;
				}

                catalog.AddItem(mdFolder);
            }
            else
            {
                if(reDir.IsMatch(mdFolder.Name)) //Если папка является одной из исключенных и уже синхронихирована то удаляем ее на назначении
                {
                    ci.optype = operationType.Delete;
                    Logger.Info("Remove excluded folder " + mdFolder.FullName);
                    return length;
                }
                else
                {
                    ci.optype = operationType.No;
                }
            }



            //Просмотр и анализ всех файлов папки
            foreach(var fileInfo in mdDevice.GetFiles(mdFolder.FullName))
            {

                //Проверка на исключение имени
                if(reFile.IsMatch(fileInfo.Name))
                {
                    Logger.Debug("Skip excluded file " + fileInfo.FullName);
                    continue;
                }

                CatalogItem c = catalog.GetItemByPath(fileInfo.FullName);

                //Если файл не найден заполняем списко создания
                if(c == null)           
                {
                    catalog.AddItem(fileInfo);
                    // One per file, because the progress for phone copies is counted in files.
                    length += 1;
                }
                else if(c.fstype != fsType.File)
                {
                    c.optype = operationType.Delete;
                    catalog.AddItem(fileInfo);
                    length += 1;
                }                    
                //Иначе если аттрибуты и/или размер файла или папки не сходятся - Обновляем
                else if(c.IsEqual(fileInfo))
                {
                    if(c.fstype == fsType.File)
                    {
                        c.optype = operationType.No;
                    }
                    else
                    {
                        c.optype = operationType.Delete;
                    }
                }
                else
                {                    
                    length += 1;
                    c.Update(fileInfo);
                }
            }
                                
            foreach(var folder in mdDevice.GetFolders(mdFolder.FullName))
            {
                try
                {
                    length += PrepareMDFolder(folder, reDir, reFile, catalog);
                }
                catch(InvalidOperationException)
                {
                    // A stop request goes up, as in PrepareIOFolder.
                    throw;
                }
                catch(Exception)
                {
                    Logger.Debug("Skip not accessible folder " + folder.FullName);
                }
            }

            return length;
        }

        /*** BuildPathToBackup
         * Формирование путей резервного копирования согласно типам
         * sourcePath: Путь источника
         * destPath: Путь назначения
        */
        private string BuildPathToBackup(string sourcePath, string destPath)
        {
            //Windows IO не использует название в корневом типе пути (C: d: z:)
            //Поэтому необходимо удалить его из пути источника для M
            if(mdDevice != null)
            {
                // The first path segment of a device path is dropped so the rest can be appended
                // under a disk destination.
                sourcePath = string.Join("\\", sourcePath.Split('\\').Skip(1));
            }

            //Настройки сохраняются со слешем на конце, он обрезается.
            destPath = destPath.TrimEnd(Catalog.FS_SPR.ToCharArray());

            // Backup mode keeps the full source path under the destination with colons removed;
            // sync mode keeps only the part below the sync root.
            if(isBackupMode)
            {
                // e.g. source C:\Data\a.txt with destination D:\Bak gives D:\Bak\C\Data\a.txt.
                sourcePath = sourcePath.Replace(":", "");
                destPath = destPath + Catalog.FS_SPR + sourcePath;
            }
            else //if type Sync
            {
                // e.g. sync root C:\Data, source C:\Data\x\a.txt and destination D:\Mirror gives
                // D:\Mirror\x\a.txt. The source must start with syncSource or the result is wrong;
                // for a device path the sync root loses its first segment too.
                destPath = destPath + sourcePath.Remove(0, syncSource.Length - (mdDevice != null ? syncSource.IndexOf('\\') + 1 : 0));
            }

            return destPath;
        }

        /*** BuildPathRestoreTo
         * Формирование путей восстановления согласно типам
         * itemFullPath - полный путь путь файла в восстанавливаемом списке
         * reDest: Путь для восстановления
         * isType: Тип синхронизации
         * isSrc: Путь синхронизации
        */
        private string BuildPathRestoreTo(string itemFullPath, RestoreTask reTask)
        {
            // An empty restore destination means each item goes back to its original catalog path.
            if(reTask.reDest.Equals(""))
            {
                return itemFullPath;
            }

            // The shared builder makes this method unusable from more than one thread at a time.
            sb.Clear();

            if(reTask.isTypeBackup)
            {
                // e.g. reDest E:\R with item C:\Data\a.txt gives E:\R\C\Data\a.txt.
                sb.Append(reTask.reDest).Append("\\").Append(itemFullPath.Replace(":", ""));
                return sb.ToString();
            }
            else //Is type sync
            {
                // Every place the sync source occurs in the path is removed, not only the leading
                // one.
                sb.Append(reTask.reDest).Append(itemFullPath.Replace(reTask.syncSourcePath, ""));
                return sb.ToString();
            }
        }

        /*** BuildPathRestoreFrom
         * Формирование путей восстановления согласно типам
         * itemFullPath - полный путь путь файла в восстанавливаемом списке
         * rePath: Путь резервной копии
         * isType: Тип синхронизации
         * isSrc:  Путь исходный источник бэкапа (Для определения номера диска)
        */
        private string BuildPathRestoreFrom(string itemFullPath, RestoreTask reTask)
        {
            if(reTask.isTypeBackup)
            {
                sb.Clear();
                // Mirrors the backup layout: backupRootPath plus the item path with colons
                // removed.
                sb.Append(reTask.backupRootPath).Append("\\").Append(itemFullPath.Replace(":", ""));
                return sb.ToString();
            }
            else //Is type sync
            {
                // Sync mode swaps the sync source for the backup root wherever it occurs in the
                // path.
                return itemFullPath.Replace(reTask.syncSourcePath, reTask.backupRootPath);
            }         
        }

        /*** IsSpecial (IO)
         * Привизнак проверки аттрибутов папки "Системная", "Точка повторной обработки", "Автономная"
         * di: Папка тестирования
        */

        private bool IsSpecial(DirectoryInfo di)
        {
            // System, reparse point and offline folders are skipped; skipping reparse points also
            // keeps the walk from following links back into itself.
            if(di.Attributes.HasFlag(FileAttributes.System) || di.Attributes.HasFlag(FileAttributes.ReparsePoint) || di.Attributes.HasFlag(FileAttributes.Offline))
            {
                return true;
            }

            return false;
        }

        /*** SafeRestoreFolder
         * Обрабатывает ошибки при создании папок восстановления
         * to: Диррикторию назначения
        */
        private int SafeRestoreFolder(String to)
        {
            // A value of -1 or less turns off simulation; any other value is a delay in
            // milliseconds before a fake success.
            if(Defaults.ENABLE_SIMULATE_IO > -1)
            {
                Thread.Sleep(Defaults.ENABLE_SIMULATE_IO);
                Logger.Debug("Sim restore folder " + to);
                return 0;
            }

            // A folder that already exists counts as success.
            if(Directory.Exists(to))
            {
                Logger.Debug("Skip restore folder " + to);
                return 0;
            }

            try
            {
                Directory.CreateDirectory(to);
                Logger.Debug("OK restore folder " + to);

                return 0;
            }
            catch
            {
                Logger.Error("Failed restore folder " + to);
                return 1;
            }  
        }

        /*** SafeRestoreFile
         * Обрабатывает ошибки при выполнении копии файла назначения
         * from: Откуда
         * to: Куда
         * overwrite: Перезапись (true, false)
        */
        private int SafeRestoreFile(String from, String to, Boolean overwrite)
        {
            if(Defaults.ENABLE_SIMULATE_IO > -1)
            {
                Thread.Sleep(Defaults.ENABLE_SIMULATE_IO);
                Logger.Debug("Sim restore file " + to);
                return 0;
            }

            // Without overwrite, an existing target is skipped and counted as success, not as an
            // error.
            if(!overwrite && File.Exists(to))
            {                
                Logger.Debug("Skip restore file " + to);
                return 0;                
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(from, to, overwrite);
                Logger.Debug("Ok restore file " + to);
                return 0;
            }
            catch(UnauthorizedAccessException)
            {        
                // Access denied may come from a read-only target, so its attributes are cleared
                // before trying again.
                try 
                {
                    File.SetAttributes(to, FileAttributes.Normal);
                    File.Copy(from, to, overwrite);
                    // The restored file is then marked read-only, whatever attributes it had
                    // before.
                    File.SetAttributes(to, FileAttributes.ReadOnly);
                    Logger.Debug("Ok restore protected file " + to);
                    return 0;
                }
                catch(Exception e)
                {
                    Logger.Error("Failed restore protected file " + from + " to " + to + ". " + e.Message);
                    return 1;
                }
            }
            catch(Exception e)
            {
                Logger.Error("Failed restore protected file " + from + " to " + to + ". " + e.Message);
                return 1;
            }
        }

        /*** SafeDeleteDir
         * Удаление папок не найденных в источнике, с проверкой ошибок
         * todelete: Путь удаляемой папки
         ***/
        private int SafeDeleteDir(String todelete)
        {
            int hasError = 0;

            if(Defaults.ENABLE_SIMULATE_IO > -1)
            {
                Thread.Sleep(Defaults.ENABLE_SIMULATE_IO);
                Logger.Debug("Sim delete folder " + todelete + " .");
                return 0;
            }

            if(Directory.Exists(todelete))
            {
                try
                {   
                    // Deletes recursively, with all contents still in the backup.
                    Directory.Delete(todelete, true);
                    Logger.Debug("Ok delete folder " + todelete + " .");
                }
                catch(Exception e)
                {
                    hasError = 1;
                    Logger.Error("Failed delet folder " + todelete + " . " + e.Message);
                }
            }
            else
            {
                // A folder that is already gone is not an error.
                Logger.Debug("Not found folder to delete " + todelete + " .");
            }

            return hasError;
        }

        /*** SafeCreateDir
         * Создания папок для копирования, с проверкой ошибок
         * tocreate: Путь создаваемой папки
         ***/
        private int SafeCreateDir(String tocreate)
        {
            int hasError = 0;

            if(Defaults.ENABLE_SIMULATE_IO > -1)
            {
                Thread.Sleep(Defaults.ENABLE_SIMULATE_IO);
                Logger.Debug("Sim create folder " + tocreate);
                return 0;
            }

            if(!Directory.Exists(tocreate))
            {
                try
                {
                    // Creates any missing parents as well.
                    Directory.CreateDirectory(tocreate);
                    Logger.Debug("Ok create folder " + tocreate);
                }
                catch(Exception e)
                {
                    hasError = 1;
                    Logger.Error("Failed create folder " + tocreate + " . " + e.Message);
                }
            }
            else
            {
                Logger.Debug("Folder already exists " + tocreate);
            }

            return hasError;
        }

        /*** SafeDeleteFile
         * Удаление файлов не имеющих источника
         * todelete: Путь удаляемого файла
         ***/
        private int SafeDeleteFile(String todelete)
        {
            int hasError = 0;

            if(Defaults.ENABLE_SIMULATE_IO > -1)
            {
                Thread.Sleep(Defaults.ENABLE_SIMULATE_IO);
                Logger.Debug("Sim delete file " + todelete);
                return hasError;
            }

            if(File.Exists(todelete))
            {
                try
                {
                    File.Delete(todelete);
                    Logger.Debug("Ok delete file " + todelete);
                }
                catch(Exception)
                {
                    // The first failure may come from a read-only flag; attributes are reset to
                    // Normal and the delete is tried once more.
                    try
                    {
                        File.SetAttributes(todelete, FileAttributes.Normal);
                        File.Delete(todelete);
                        Logger.Debug("Ok delete locked file " + todelete);
                    }
                    catch(Exception e)
                    {
                        hasError = 1;
                        Logger.Error("Failed delete file " + todelete + " . " + e.Message);
                    }
                }
            }
            else
            {
                // A file that is already gone is not an error.
                Logger.Debug("Not found file to delete " + todelete + " .");
            }

            return hasError;
        }

        /*** SafeCopyFile
         * Копирование файла, с проверкой ошибок
         * from: Путь источника
         * to: Путь назначения
         * destFs: Тип назначения (для определения возможности записи)
         ***/
        private int SafeCopyFile(String from, String to, String destFs)
        {
            FileInfo fi = new FileInfo(from);
            // The limit is 4294967296 bytes, which is 4 GiB. Larger files are skipped on FAT32 and
            // the skip is counted as success, so the sync reports no error for them.
            if(destFs == "FAT32" && fi.Exists && fi.Length > 4294967296) //4Gb
            {
                Logger.Warn("File copy skip " + from + ". Size exceed max allowed size 4GB on FAT32.");
                return 0;
            }

            //Выполняем копирование файла с проверкой ошибок

            if(Defaults.ENABLE_SIMULATE_IO > -1)
            {
                Thread.Sleep(Defaults.ENABLE_SIMULATE_IO);
                Logger.Debug("Sim copy file " + from);
                return 0;
            }

            try
            {
                // Always overwrites, since both new and changed files take this path.
                File.Copy(from, to, true);
            }
            catch(UnauthorizedAccessException)
            {        
                //Добавлена обработка атрибута только для чтения
                try 
                {
                    // A read-only target is reset to Normal and overwritten, and it is not made
                    // read-only again.
                    File.SetAttributes(to, FileAttributes.Normal);
                    File.Copy(from, to, true);
                }
                catch(Exception e)
                {
                    Logger.Error("Failed copy file " + from + ". " + e.Message);
                    return 1;
                }                
            }
            catch(Exception e)
            {
                Logger.Error("Failed copy file " + from + ". " + e.Message);
                return 1;
            }

            Logger.Debug("Ok copy file " + from);
            return 0;
        }

        /// <summary>
        /// Copies a file off the phone. It needs the device set up by PrepareSync, or the call
        /// fails and counts as an error.
        /// </summary>
        private int SafeCopyMTPFile(String from, String to)
        {
            if(Defaults.ENABLE_SIMULATE_IO > -1)
            {
                Thread.Sleep(Defaults.ENABLE_SIMULATE_IO);                
                Logger.Debug("Sim copy file " + from);
                return 0;
            }

            try
            {
                if(mdDevice.SaveCopyFile(from, to) > 0)
                {
                    Logger.Error("Failed copy file " + from + ".");
                    return 1;
                }
                Logger.Debug("Ok copy file " + from);
            }
            catch (Exception e)
            {
                Logger.Error("Failed copy file " + from + ". " + e.Message);
                return 1;
            }
            

            return 0;
        }

        /*** GetDriveFormat
         * Проверяет и возвращает FileSystem указанной директории
         * path - что проверить
        */

        private string GetDriveFormat(string path)
        {
            DriveInfo[] drive = DriveInfo.GetDrives();
            // The root is the text up to the first backslash plus a backslash, e.g. D:\Bak gives
            // D:\. A UNC path gives a root no drive matches.
            string root = path.Split('\\')[0] + "\\";

            foreach (DriveInfo d in drive)
            {
                if (d.IsReady && d.Name == root)
                {
                    return d.DriveFormat;
                }
            }
            // With an unknown format the FAT32 size check never applies.
            return "UNKNOWN";
        }

        /// <summary>
        /// Default for when PrepareSync has not set the mode.
        /// </summary>
        private bool isBackupMode = true;

        private StringBuilder sb = new StringBuilder();

    }

}
