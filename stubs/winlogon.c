/* Stand-in for Windows' logon API (advapi32.dll: LogonUserA, LogonUserW, DuplicateToken,
   RevertToSelf; kernel32.dll: CloseHandle), for running the library under Mono on Linux.
   Backed by this machine's own accounts: a token is the account's uid, which Mono's
   WindowsIdentity takes as that account. The domain is not checked (local accounts only). */
#include <errno.h>
#include <pwd.h>
#include <shadow.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <crypt.h>

#define ERROR_LOGON_FAILURE 1326

static int logon(const char *user, const char *password, uid_t *uid)
{
	struct passwd *pw = getpwnam(user);
	struct spwd *sp = getspnam(user);
	const char *hash = sp ? sp->sp_pwdp : pw ? pw->pw_passwd : NULL;
	const char *given = hash && *hash ? crypt(password, hash) : NULL;
	if (pw == NULL || given == NULL || strcmp(given, hash) != 0) {
		errno = ERROR_LOGON_FAILURE;
		return 0;
	}
	*uid = pw->pw_uid;
	return 1;
}

int LogonUserA(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
	uid_t uid;
	if (!logon(user, password, &uid))
		return 0;
	*token = uid;
	return 1;
}

/* UTF-16 to UTF-8, into a buffer of 4 bytes a code unit. */
static char *utf8(const uint16_t *s, char *out)
{
	char *o = out;
	for (; *s; s++) {
		uint32_t c = *s;
		if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
		if (c < 0x80)
			*o++ = c;
		else if (c < 0x800)
			*o++ = 0xC0 | c >> 6, *o++ = 0x80 | (c & 0x3F);
		else if (c < 0x10000)
			*o++ = 0xE0 | c >> 12, *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
		else
			*o++ = 0xF0 | c >> 18, *o++ = 0x80 | (c >> 12 & 0x3F), *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
	}
	*o = 0;
	return out;
}

static size_t units(const uint16_t *s)
{
	size_t n = 0;
	while (s[n])
		n++;
	return n;
}

int LogonUserW(const uint16_t *user, const uint16_t *domain, const uint16_t *password, int type, int provider, intptr_t *token)
{
	char u[4 * units(user) + 1], p[4 * units(password) + 1];
	uid_t uid;
	*token = 0;
	if (!logon(utf8(user, u), utf8(password, p), &uid))
		return 0;
	*token = uid;
	return 1;
}

int DuplicateToken(intptr_t token, int level, intptr_t *duplicate)
{
	*duplicate = token;
	return 1;
}

int RevertToSelf(void)
{
	return seteuid(getuid()) == 0;
}

int CloseHandle(intptr_t handle)
{
	return 1;
}
