/*
 * Stand-in for the ETAS BOA csiBind driver (dll-csiBind.dll): a protocol tree laid out as
 * CSIBind.CSI_Tree in which one USB device holds two CAN ports.
 */
#include "bus.h"
#include <stdlib.h>
#include <string.h>

typedef struct { uint8_t uuid[16]; uint8_t version[4]; } BOA_UuidVersion;
typedef struct { BOA_UuidVersion api, access; } BOA_ServiceId;

typedef struct
{
    BOA_ServiceId server_id;
    uint32_t server_count;
    char access_param[128];
    uint32_t node_type;
    char uri_name[128];
    char visible_name[4];
    uint8_t version[4];
    uint8_t reserved2[88];
    uint8_t server_affinity[16], required_affinity0[16];
    int32_t reserved[4];
    uint8_t required_affinity1[16];
    uint32_t count;
    BOA_ServiceId required_api[4];
} CSI_SubItem;

typedef struct CSI_Tree
{
    CSI_SubItem item;
    struct CSI_Tree *sibling, *child;
    int32_t children_probed;
} CSI_Tree;

typedef struct { uint32_t min, max; } CSI_NodeRange;

static CSI_Tree *node(const char *uri, uint32_t type, CSI_Tree *sibling, CSI_Tree *child)
{
    CSI_Tree *t = calloc(1, sizeof *t);
    strncpy(t->item.uri_name, uri, sizeof t->item.uri_name - 1);
    t->item.node_type = type;
    t->sibling = sibling;
    t->child = child;
    t->children_probed = child != NULL;
    return t;
}

EXPORT uint32_t CSI_CreateProtocolTree(const char *uri, CSI_NodeRange range, CSI_Tree **tree)
{
    (void)uri; (void)range;
    *tree = node("ES581:1", 8194, NULL, node("CAN:1", 8193, node("CAN:2", 8193, NULL, NULL), NULL));
    return 0;
}

static void destroy(CSI_Tree *t)
{
    if (t == NULL)
        return;
    destroy(t->sibling);
    destroy(t->child);
    free(t);
}

EXPORT uint32_t CSI_DestroyProtocolTree(CSI_Tree *tree)
{
    destroy(tree);
    return 0;
}
