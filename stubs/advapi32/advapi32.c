/* Stand-in for the three registry functions of the Windows advapi32 library that
 * SSRegistryTrigger calls (RegOpenKeyEx, RegNotifyChangeKeyValue, RegCloseKey), for running
 * under Mono off Windows. It works on Mono's registry store: one folder per key, its name
 * lowercased, values in values.xml; HKEY_CURRENT_USER is $HOME/.mono/registry/CurrentUser and
 * HKEY_LOCAL_MACHINE is LocalMachine under $MONO_REGISTRY_PATH, else /etc/mono/registry.
 * Built by TordaFen.Agent.Sprocket/TordaFen.Agent.Sprocket.csproj into libadvapi32.so beside
 * TordaFen.Agent.Sprocket.dll. The event handed to RegNotifyChangeKeyValue is a Mono wait
 * handle; it is set through the embedding API that the mono executable exports. */
#include <ctype.h>
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define HKEY_CURRENT_USER 0x80000001u
#define HKEY_LOCAL_MACHINE 0x80000002u
#define POLL_MICROSECONDS 100000

void *mono_get_root_domain(void);
void *mono_thread_attach(void *domain);
void mono_thread_detach(void *thread);
void *mono_get_corlib(void);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

typedef struct key {
	char path[4096];
	int watch_subtree;
	void *event;
	uint64_t before;
	volatile int watching;
	pthread_t watcher;
} key;

/* A fingerprint of the key's values file and subkey folders (and below them with subtree). */
static uint64_t fingerprint(const char *dir, int subtree)
{
	uint64_t sum = 0, h;
	char child[4096 + 256];
	struct dirent *entry;
	struct stat st;
	const char *c;
	DIR *d = opendir(dir);

	if (!d)
		return 1;
	while ((entry = readdir(d)) != NULL) {
		if (strcmp(entry->d_name, ".") == 0 || strcmp(entry->d_name, "..") == 0)
			continue;
		snprintf(child, sizeof child, "%s/%s", dir, entry->d_name);
		if (stat(child, &st) != 0)
			continue;
		h = 1469598103934665603ull;
		for (c = child; *c; c++)
			h = (h ^ (unsigned char)*c) * 1099511628211ull;
		if (S_ISDIR(st.st_mode)) {
			sum += h;
			if (subtree)
				sum += fingerprint(child, 1) * 31;
		} else if (strcmp(entry->d_name, "values.xml") == 0) {
			sum += h ^ ((uint64_t)st.st_mtim.tv_sec * 1000000000ull + st.st_mtim.tv_nsec) ^ ((uint64_t)st.st_size << 32) ^ st.st_ino;
		}
	}
	closedir(d);
	return sum;
}

static void set_event(void *event)
{
	void *thread = mono_thread_attach(mono_get_root_domain());
	void *klass = mono_class_from_name(mono_get_corlib(), "System.Threading", "NativeEventCalls");
	void *set = mono_class_get_method_from_name(klass, "SetEvent_internal", 1);
	void *args[1] = { &event };
	void *exc = NULL;

	mono_runtime_invoke(set, NULL, args, &exc);
	mono_thread_detach(thread);
}

static void *watch(void *arg)
{
	key *k = arg;

	while (k->watching) {
		usleep(POLL_MICROSECONDS);
		if (k->watching && fingerprint(k->path, k->watch_subtree) != k->before) {
			set_event(k->event);
			break;
		}
	}
	return NULL;
}

static void end_watch(key *k)
{
	if (k->watching) {
		k->watching = 0;
		pthread_join(k->watcher, NULL);
	}
}

int RegOpenKeyEx(void *hive, const char *subKey, unsigned options, int samDesired, key **result)
{
	const char *base = getenv("MONO_REGISTRY_PATH");
	char root[4096], *p;
	struct stat st;
	key *k;

	*result = NULL;
	if ((uint32_t)(uintptr_t)hive == HKEY_CURRENT_USER)
		snprintf(root, sizeof root, "%s/.mono/registry/CurrentUser", getenv("HOME"));
	else if ((uint32_t)(uintptr_t)hive == HKEY_LOCAL_MACHINE)
		snprintf(root, sizeof root, "%s/LocalMachine", base ? base : "/etc/mono/registry");
	else
		return ERROR_FILE_NOT_FOUND;

	k = calloc(1, sizeof *k);
	snprintf(k->path, sizeof k->path, "%s%s%s", root, *subKey ? "/" : "", subKey);
	for (p = k->path + strlen(root); *p; p++)
		*p = *p == '\\' ? '/' : tolower((unsigned char)*p);
	if (stat(k->path, &st) != 0 || !S_ISDIR(st.st_mode)) {
		free(k);
		return ERROR_FILE_NOT_FOUND;
	}
	*result = k;
	return ERROR_SUCCESS;
}

int RegNotifyChangeKeyValue(key *k, int watchSubtree, int notifyFilter, void *event, int asynchronous)
{
	if (!k)
		return ERROR_INVALID_HANDLE;
	end_watch(k);
	k->watch_subtree = watchSubtree;
	k->event = event;
	k->before = fingerprint(k->path, watchSubtree);
	k->watching = 1;
	if (pthread_create(&k->watcher, NULL, watch, k) != 0) {
		k->watching = 0;
		return ERROR_INVALID_HANDLE;
	}
	return ERROR_SUCCESS;
}

int RegCloseKey(key *k)
{
	if (!k)
		return ERROR_INVALID_HANDLE;
	end_watch(k);
	free(k);
	return ERROR_SUCCESS;
}
