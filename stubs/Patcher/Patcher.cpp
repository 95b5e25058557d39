// Stand-in for the maker's native patcher library (Patcher.dll), which can't be had. It exports
// only the patcher_ functions that DalneRa calls, and does their work on local files: the update
// server is the folder named by the environment variable PATCHER_SERVER_DIR (unset or missing: no
// update), and a file needs updating when the local copy is missing or differs in size.

#include <chrono>
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <filesystem>
#include <mutex>
#include <string>
#include <system_error>
#include <vector>

#ifdef _WIN32
#define PATCHER_API extern "C" __declspec(dllexport)
#else
#define PATCHER_API extern "C" __attribute__((visibility("default")))
#endif

namespace fs = std::filesystem;

namespace
{
    // The values ObledexPatcher's FailedOperation expects.
    enum FailedOperation
    {
        kFailedDirectoryCreate = 2,
        kFailedFileOpen = 3,
    };

    typedef void (*LogSink)(const char* body, double timestamp);

    struct UpdateFile
    {
        fs::path relativePath;
        std::uintmax_t size;
    };

    std::mutex g_sinkLock;
    LogSink g_sink = nullptr;

    fs::path g_downloadPath;
    fs::path g_localPath;
    std::vector<UpdateFile> g_files;
    size_t g_filesDownloaded = 0;
    std::uint64_t g_bytesTotal = 0;
    std::uint64_t g_bytesCompleted = 0;
    bool g_failed = false;
    int g_failedCode = 0;

    void Log(const std::string& line)
    {
        std::lock_guard<std::mutex> lock(g_sinkLock);
        if (g_sink != nullptr)
        {
            double now = std::chrono::duration<double>(std::chrono::system_clock::now().time_since_epoch()).count();
            g_sink(line.c_str(), now);
        }
    }

    void Fail(FailedOperation operation, const fs::path& path)
    {
        g_failed = true;
        g_failedCode = operation;
        Log("failed: " + std::to_string(operation) + " " + path.u8string());
    }

    fs::path ServerPath()
    {
        const char* server = std::getenv("PATCHER_SERVER_DIR");
        return server == nullptr ? fs::path() : fs::u8path(server);
    }

    // The server's files whose local copy is missing or of another size.
    std::vector<UpdateFile> DifferingFiles()
    {
        std::vector<UpdateFile> differing;
        std::error_code error;
        fs::path server = ServerPath();
        if (server.empty() || !fs::is_directory(server, error))
            return differing;
        for (fs::recursive_directory_iterator it(server, error), end; !error && it != end; it.increment(error))
        {
            if (!it->is_regular_file(error))
                continue;
            UpdateFile file { fs::relative(it->path(), server, error), it->file_size(error) };
            fs::path local = g_localPath / file.relativePath;
            if (!fs::is_regular_file(local, error) || fs::file_size(local, error) != file.size)
                differing.push_back(file);
        }
        return differing;
    }
}

PATCHER_API void patcher_SetLogSink(LogSink sink)
{
    std::lock_guard<std::mutex> lock(g_sinkLock);
    g_sink = sink;
}

PATCHER_API void patcher_ClearLogSink()
{
    std::lock_guard<std::mutex> lock(g_sinkLock);
    g_sink = nullptr;
}

PATCHER_API void patcher_Init(const char* downloadPath, const char* /*appFolderPath*/)
{
    g_downloadPath = fs::u8path(downloadPath);
    Log("init: download path " + g_downloadPath.u8string());
}

PATCHER_API void patcher_SetSoftwareUpdateProcessLocalPath(const char* localPath)
{
    g_localPath = fs::u8path(localPath);
    Log("local path " + g_localPath.u8string());
}

PATCHER_API bool patcher_SoftwareUpdateProcessCheck()
{
    g_files = DifferingFiles();
    Log("check: " + std::to_string(g_files.size()) + " files to update");
    return true;
}

PATCHER_API bool patcher_SoftwareUpdateProcessAvail()
{
    return !g_files.empty();
}

PATCHER_API bool patcher_SoftwareUpdateProcessPrep()
{
    std::error_code error;
    fs::create_directories(g_downloadPath, error);
    if (error || !fs::is_directory(g_downloadPath, error))
    {
        Fail(kFailedDirectoryCreate, g_downloadPath);
        return false;
    }
    g_filesDownloaded = 0;
    g_bytesCompleted = 0;
    g_bytesTotal = 0;
    for (const UpdateFile& file : g_files)
        g_bytesTotal += file.size;
    Log("prep: " + std::to_string(g_bytesTotal) + " bytes to download");
    return true;
}

// Copies one file a call; true once none is left or the copy failed.
PATCHER_API bool patcher_SoftwareUpdateProcessDownload()
{
    if (g_filesDownloaded == g_files.size())
        return true;
    const UpdateFile& file = g_files[g_filesDownloaded];
    fs::path target = g_downloadPath / file.relativePath;
    std::error_code error;
    fs::create_directories(target.parent_path(), error);
    if (!fs::copy_file(ServerPath() / file.relativePath, target, fs::copy_options::overwrite_existing, error))
    {
        Fail(kFailedFileOpen, target);
        return true;
    }
    g_filesDownloaded++;
    g_bytesCompleted += file.size;
    Log("download: " + file.relativePath.u8string());
    return false;
}

PATCHER_API bool patcher_SoftwareUpdateProcessPatch()
{
    for (const UpdateFile& file : g_files)
    {
        fs::path target = g_localPath / file.relativePath;
        std::error_code error;
        fs::create_directories(target.parent_path(), error);
        fs::rename(g_downloadPath / file.relativePath, target, error);
        if (error)
        {
            Fail(kFailedFileOpen, target);
            return false;
        }
    }
    Log("patch: " + std::to_string(g_files.size()) + " files moved");
    return true;
}

PATCHER_API bool patcher_VerifyLocalSoftwareFiles()
{
    bool verified = DifferingFiles().empty();
    Log(std::string("verify: ") + (verified ? "all files match" : "files differ"));
    return verified;
}

PATCHER_API void patcher_SoftwareUpdateProcessReset()
{
    g_files.clear();
    g_filesDownloaded = 0;
    g_bytesTotal = 0;
    g_bytesCompleted = 0;
    g_failed = false;
    g_failedCode = 0;
    Log("reset");
}

PATCHER_API bool patcher_GetFailed()
{
    return g_failed;
}

PATCHER_API int patcher_GetFailed_Code()
{
    return g_failedCode;
}

PATCHER_API std::uint64_t patcher_GetSoftwareUpdateBytesTotal()
{
    return g_bytesTotal;
}

PATCHER_API std::uint64_t patcher_GetSoftwareUpdateBytesCompleted()
{
    return g_bytesCompleted;
}

// Writes a stable id for the install folder (its FNV-1a hash, 16 hex digits) into the caller's
// 100-character buffer.
PATCHER_API void patcher_GetMachineID(char* machineID, const char* installDir)
{
    std::uint64_t hash = 14695981039346656037ull;
    for (const char* c = installDir; *c != '\0'; c++)
        hash = (hash ^ static_cast<unsigned char>(*c)) * 1099511628211ull;
    std::snprintf(machineID, 100, "%016llx", static_cast<unsigned long long>(hash));
}
