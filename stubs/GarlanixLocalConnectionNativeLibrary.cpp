// Stand-in for the native local-connection library GarlanixLocalConnectionNativeLibrary.dll, which
// can't be had. It exports the entry points that Shim/Client.cs, Shim/Connection.cs and
// Shim/Server.cs declare and does their work over Unix domain sockets on this machine, in the
// abstract namespace, under a name made from the server name. A connection carries whole messages,
// each framed by a 4-byte length. Handles are numbers from one counter, never reused, so a stale
// handle finds nothing; every thread holds what it calls back for, so nothing is freed under it.
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#include <atomic>
#include <cerrno>
#include <chrono>
#include <condition_variable>
#include <cstdint>
#include <cstddef>
#include <cstring>
#include <deque>
#include <map>
#include <memory>
#include <mutex>
#include <string>
#include <thread>
#include <utility>
#include <vector>

extern "C" {
typedef void (*LogMessageFn)(int32_t level, const char* message);
typedef void (*ConnectedFn)(void* owner, void* connection);
typedef void (*FailedConnectionFn)(void* client, uint16_t error);
typedef void (*ReadCompletionFn)(void* connection, int32_t result, const void* message, uint32_t length);
typedef void (*WriteCompletionFn)(void* connection, int32_t result);

struct Config {
    uint32_t connectionPollingInterval;
    int32_t securityLevel;
    int32_t everyoneAccess;
    uint32_t maximumBufferSize;
};
}

namespace {

enum LogLevel { LogInfo = 1, LogWarning = 2, LogError = 3 };
enum ErrorCode { OK = 0, InvalidHandle = 1, ConnectionClosed = 2, MessageTooLarge = 3, IoFailure = 4 };
enum ConnectionError : uint16_t { ServerNotFound = 1, SystemError = 2 };

struct LogSinks {
    std::mutex mutex;
    std::vector<LogMessageFn> sinks;

    void add(LogMessageFn sink) {
        std::lock_guard<std::mutex> lock(mutex);
        sinks.push_back(sink);
    }

    void log(int level, const std::string& text) {
        std::vector<LogMessageFn> copy;
        {
            std::lock_guard<std::mutex> lock(mutex);
            copy = sinks;
        }
        for (LogMessageFn sink : copy) sink(level, text.c_str());
    }
};

struct Connection {
    uintptr_t handle = 0;
    int fd = -1;
    uint32_t maximumBufferSize = 0;
    LogSinks logs;
    std::mutex mutex;
    std::condition_variable wake;
    bool closed = false;
    ReadCompletionFn pendingRead = nullptr;
    std::deque<std::pair<std::vector<char>, WriteCompletionFn>> writes;

    ~Connection() { ::close(fd); }
};

struct Server {
    uintptr_t handle = 0;
    sockaddr_un address{};
    socklen_t addressLength = 0;
    Config config{};
    LogSinks logs;
    int fd = -1;
    std::atomic<bool> listening{false};
    std::thread acceptor;
};

struct Client {
    uintptr_t handle = 0;
    sockaddr_un address{};
    socklen_t addressLength = 0;
    Config config{};
    LogSinks logs;
    std::mutex mutex;
    std::condition_variable wake;
    bool stopping = false;
    std::thread connector;
};

std::mutex g_mutex;
uintptr_t g_nextHandle = 1;

// Never destroyed, so no thread is torn down at process exit.
template <class T>
std::map<uintptr_t, std::shared_ptr<T>>& table() {
    static auto* handles = new std::map<uintptr_t, std::shared_ptr<T>>();
    return *handles;
}

template <class T>
void* add(const std::shared_ptr<T>& item) {
    std::lock_guard<std::mutex> lock(g_mutex);
    item->handle = g_nextHandle++;
    table<T>()[item->handle] = item;
    return reinterpret_cast<void*>(item->handle);
}

template <class T>
std::shared_ptr<T> find(void* handle) {
    std::lock_guard<std::mutex> lock(g_mutex);
    auto it = table<T>().find(reinterpret_cast<uintptr_t>(handle));
    return it == table<T>().end() ? nullptr : it->second;
}

template <class T>
void remove(void* handle) {
    std::lock_guard<std::mutex> lock(g_mutex);
    table<T>().erase(reinterpret_cast<uintptr_t>(handle));
}

// A thread that calls back into the caller may be stopped from that callback: it is let go then,
// and keeps what it holds alive by itself.
void finishThread(std::thread& thread) {
    if (!thread.joinable()) return;
    if (thread.get_id() == std::this_thread::get_id())
        thread.detach();
    else
        thread.join();
}

template <class T>
bool makeAddress(const char* name, T& owner) {
    std::string path = std::string("garlanix-local-connection/") + (name ? name : "");
    if (name == nullptr || *name == '\0' || path.size() + 1 > sizeof(owner.address.sun_path)) return false;
    owner.address.sun_family = AF_UNIX;
    std::memcpy(owner.address.sun_path + 1, path.data(), path.size());   // sun_path[0] = 0: abstract
    owner.addressLength = static_cast<socklen_t>(offsetof(sockaddr_un, sun_path) + 1 + path.size());
    return true;
}

bool transfer(int fd, char* data, size_t size, bool reading) {
    while (size > 0) {
        ssize_t done = reading ? ::recv(fd, data, size, 0) : ::send(fd, data, size, MSG_NOSIGNAL);
        if (done < 0 && errno == EINTR) continue;
        if (done <= 0) return false;
        data += done;
        size -= static_cast<size_t>(done);
    }
    return true;
}

// Marks the connection closed, wakes both of its threads and drops its handle.
void finish(const std::shared_ptr<Connection>& connection) {
    {
        std::lock_guard<std::mutex> lock(connection->mutex);
        if (connection->closed) return;
        connection->closed = true;
    }
    connection->wake.notify_all();
    ::shutdown(connection->fd, SHUT_RDWR);
    remove<Connection>(reinterpret_cast<void*>(connection->handle));
}

int32_t receive(Connection& connection, std::vector<char>& message) {
    uint32_t length = 0;
    if (!transfer(connection.fd, reinterpret_cast<char*>(&length), sizeof length, true)) return ConnectionClosed;
    if (length > connection.maximumBufferSize) return MessageTooLarge;
    message.resize(length);
    return transfer(connection.fd, message.data(), length, true) ? OK : ConnectionClosed;
}

void readLoop(std::shared_ptr<Connection> connection) {
    void* handle = reinterpret_cast<void*>(connection->handle);
    for (;;) {
        ReadCompletionFn done;
        {
            std::unique_lock<std::mutex> lock(connection->mutex);
            connection->wake.wait(lock, [&] { return connection->pendingRead || connection->closed; });
            if (!connection->pendingRead) return;
            done = connection->pendingRead;
            connection->pendingRead = nullptr;
        }
        std::vector<char> message;
        int32_t result = receive(*connection, message);
        if (result != OK) {
            connection->logs.log(LogInfo, "connection closed");
            finish(connection);
        }
        done(handle, result, message.data(), static_cast<uint32_t>(message.size()));
    }
}

void writeLoop(std::shared_ptr<Connection> connection) {
    void* handle = reinterpret_cast<void*>(connection->handle);
    for (;;) {
        std::pair<std::vector<char>, WriteCompletionFn> write;
        bool closed;
        {
            std::unique_lock<std::mutex> lock(connection->mutex);
            connection->wake.wait(lock, [&] { return !connection->writes.empty() || connection->closed; });
            if (connection->writes.empty()) return;
            write = std::move(connection->writes.front());
            connection->writes.pop_front();
            closed = connection->closed;
        }
        uint32_t length = static_cast<uint32_t>(write.first.size());
        int32_t result = closed ? ConnectionClosed : length > connection->maximumBufferSize ? MessageTooLarge : OK;
        if (result == OK &&
            !(transfer(connection->fd, reinterpret_cast<char*>(&length), sizeof length, false) &&
              transfer(connection->fd, write.first.data(), length, false))) {
            connection->logs.log(LogError, "write failed: " + std::string(std::strerror(errno)));
            result = IoFailure;
        }
        if (write.second) write.second(handle, result);
    }
}

void* openConnection(int fd, uint32_t maximumBufferSize) {
    auto connection = std::make_shared<Connection>();
    connection->fd = fd;
    connection->maximumBufferSize = maximumBufferSize;
    void* handle = add(connection);
    std::thread(readLoop, connection).detach();
    std::thread(writeLoop, connection).detach();
    return handle;
}

// Without everyone access only a peer of the same user is let in.
bool permitted(const Server& server, int fd) {
    if (server.config.everyoneAccess) return true;
    ucred peer{};
    socklen_t size = sizeof peer;
    return ::getsockopt(fd, SOL_SOCKET, SO_PEERCRED, &peer, &size) == 0 && peer.uid == ::geteuid();
}

void acceptLoop(std::shared_ptr<Server> server, ConnectedFn connected) {
    for (;;) {
        int fd = ::accept4(server->fd, nullptr, nullptr, SOCK_CLOEXEC);
        if (fd < 0 && errno == EINTR) continue;
        if (fd < 0) return;
        if (!permitted(*server, fd)) {
            server->logs.log(LogWarning, "connection of another user refused");
            ::close(fd);
            continue;
        }
        server->logs.log(LogInfo, "client connected");
        connected(reinterpret_cast<void*>(server->handle), openConnection(fd, server->config.maximumBufferSize));
    }
}

bool stop(const std::shared_ptr<Server>& server) {
    if (!server->listening) return false;
    server->listening = false;
    ::shutdown(server->fd, SHUT_RDWR);   // ends the blocked accept
    finishThread(server->acceptor);
    ::close(server->fd);
    server->fd = -1;
    server->logs.log(LogInfo, "server stopped");
    return true;
}

void connectLoop(std::shared_ptr<Client> client, ConnectedFn connected, FailedConnectionFn failed) {
    void* handle = reinterpret_cast<void*>(client->handle);
    for (;;) {
        int fd = ::socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
        if (fd >= 0 && ::connect(fd, reinterpret_cast<sockaddr*>(&client->address), client->addressLength) == 0) {
            client->logs.log(LogInfo, "connected");
            connected(handle, openConnection(fd, client->config.maximumBufferSize));
            return;
        }
        ConnectionError error = (errno == ECONNREFUSED || errno == ENOENT) ? ServerNotFound : SystemError;
        client->logs.log(LogWarning, "connect failed: " + std::string(std::strerror(errno)));
        if (fd >= 0) ::close(fd);
        if (failed) failed(handle, error);
        std::unique_lock<std::mutex> lock(client->mutex);
        if (client->config.connectionPollingInterval == 0 ||
            client->wake.wait_for(lock, std::chrono::milliseconds(client->config.connectionPollingInterval),
                                  [&] { return client->stopping; }))
            return;
    }
}

bool stop(const std::shared_ptr<Client>& client) {
    if (!client->connector.joinable()) return false;
    {
        std::lock_guard<std::mutex> lock(client->mutex);
        client->stopping = true;
    }
    client->wake.notify_all();
    finishThread(client->connector);
    return true;
}

template <class T>
void* make(const char* connectionName, Config config) {
    auto item = std::make_shared<T>();
    if (!makeAddress(connectionName, *item)) return nullptr;
    item->config = config;
    return add(item);
}

template <class T>
int32_t addLogSink(void* handle, LogMessageFn messageCallback) {
    auto item = find<T>(handle);
    if (!item || !messageCallback) return 0;
    item->logs.add(messageCallback);
    return 1;
}

template <class T>
int32_t stop(void* handle) {
    auto item = find<T>(handle);
    return item && stop(item) ? 1 : 0;
}

template <class T>
void dispose(void* handle) {
    auto item = find<T>(handle);
    if (!item) return;
    stop(item);
    remove<T>(handle);
}

}  // namespace

extern "C" {

void* makeServer(const char* connectionName, Config config) { return make<Server>(connectionName, config); }

int32_t addServerLogSink(void* serverId, LogMessageFn messageCallback) { return addLogSink<Server>(serverId, messageCallback); }

int32_t startServer(void* serverId, ConnectedFn connected) {
    auto server = find<Server>(serverId);
    if (!server || !connected || server->listening) return 0;
    int fd = ::socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0 || ::bind(fd, reinterpret_cast<sockaddr*>(&server->address), server->addressLength) != 0 ||
        ::listen(fd, SOMAXCONN) != 0) {
        server->logs.log(LogError, "cannot listen: " + std::string(std::strerror(errno)));
        if (fd >= 0) ::close(fd);
        return 0;
    }
    server->fd = fd;
    server->listening = true;
    server->acceptor = std::thread(acceptLoop, server, connected);
    server->logs.log(LogInfo, "server listening");
    return 1;
}

int32_t isServerListening(void* serverId) {
    auto server = find<Server>(serverId);
    return server && server->listening ? 1 : 0;
}

int32_t stopServer(void* serverId) { return stop<Server>(serverId); }

void disposeServer(void* serverId) { dispose<Server>(serverId); }

void* makeClient(const char* connectionName, Config config) { return make<Client>(connectionName, config); }

int32_t addClientLogSink(void* clientId, LogMessageFn messageCallback) { return addLogSink<Client>(clientId, messageCallback); }

int32_t startClientEx(void* clientId, ConnectedFn connected, FailedConnectionFn failedConnection) {
    auto client = find<Client>(clientId);
    if (!client || !connected || client->connector.joinable()) return 0;
    client->stopping = false;
    client->connector = std::thread(connectLoop, client, connected, failedConnection);
    return 1;
}

int32_t startClient(void* clientId, ConnectedFn connected) {
    return startClientEx(clientId, connected, nullptr);
}

int32_t stopClient(void* clientId) { return stop<Client>(clientId); }

void disposeClient(void* clientId) { dispose<Client>(clientId); }

int32_t addConnectionLogSink(void* connectionId, LogMessageFn messageCallback) {
    return addLogSink<Connection>(connectionId, messageCallback);
}

void asyncReadConnection(void* connectionId, ReadCompletionFn readComplete) {
    auto connection = find<Connection>(connectionId);
    if (connection) {
        std::lock_guard<std::mutex> lock(connection->mutex);
        if (!connection->closed) {
            connection->pendingRead = readComplete;
            connection->wake.notify_all();
            return;
        }
    }
    std::thread([=] { readComplete(connectionId, connection ? ConnectionClosed : InvalidHandle, nullptr, 0); }).detach();
}

void asyncWriteConnection(void* connectionId, const char* data, uint32_t size, WriteCompletionFn writeComplete) {
    auto connection = find<Connection>(connectionId);
    if (connection) {
        std::lock_guard<std::mutex> lock(connection->mutex);
        if (!connection->closed) {
            connection->writes.emplace_back(std::vector<char>(data, data + size), writeComplete);
            connection->wake.notify_all();
            return;
        }
    }
    if (writeComplete)
        std::thread([=] { writeComplete(connectionId, connection ? ConnectionClosed : InvalidHandle); }).detach();
}

void closeConnection(void* connectionId) {
    auto connection = find<Connection>(connectionId);
    if (!connection) return;
    connection->logs.log(LogInfo, "closing connection");
    finish(connection);
}

}  // extern "C"
